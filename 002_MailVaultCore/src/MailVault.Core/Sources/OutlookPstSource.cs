using MimeKit;

using MailVault.Core.Localization;

using XstReader;

namespace MailVault.Core.Sources;

/// <summary>
/// Source for classic Outlook data files (.pst/.ost, typically many GB).
/// Reads directly from the file, without Outlook: XstReader supplies folders and messages,
/// OutlookMessageConverter builds headers and RFC822 from them. Header retrieval and body retrieval
/// are separate, so that the large body is only generated when needed.
/// </summary>
public sealed class OutlookPstSource : IMailSource
{
    private readonly string _file;
    private XstFile? _xst;

    public OutlookPstSource(string file) => _file = file;

    public string DisplayName => CoreText.F("Source_OutlookFile", Path.GetFileName(_file));

    public Task ConnectAsync(CancellationToken ct)
    {
        if (!File.Exists(_file))
            throw new FileNotFoundException(CoreText.F("Source_OutlookMissing", _file), _file);
        // Outlook keeps an open .pst locked. XstFile reads lazily; so it is accessed once here,
        // so that a lock is reported now and not only during the export.
        try
        {
            _xst = new XstFile(_file);
            _ = _xst.RootFolder.DisplayName;   // force the first access
        }
        catch (IOException ex) when (IsSharingViolation(ex))
        {
            Release();
            throw new IOException(CoreText.T("Source_OutlookLocked"), ex);
        }
        catch (Exception ex) when (ex is not IOException)
        {
            Release();
            throw new InvalidDataException(CoreText.F("Source_OutlookInvalid", Path.GetFileName(_file)), ex);
        }
        return Task.CompletedTask;
    }

    private static bool IsSharingViolation(IOException ex)
    {
        // Windows errors arrive wrapped as HRESULTs, for example 0x80070020 & 0xFFFF = 32, so only
        // the low 16 bits are compared.
        var code = ex.HResult & 0xFFFF;
        return code == 32 || code == 33;   // ERROR_SHARING_VIOLATION / LOCK_VIOLATION
    }

    /// <summary>
    /// This throws before ConnectAsync has succeeded and after Release.
    /// </summary>
    private XstFile Xst => _xst ?? throw new InvalidOperationException(CoreText.T("Source_NotConnected"));

    // The user folders lie under »Top of …«, »Oberste Ebene …« or IPM_SUBTREE,
    // sometimes a few levels deep. The search goes level by level; without a hit the
    // top-level folders count as mailbox folders.
    private IEnumerable<XstFolder> TopFolders()
    {
        var root = Xst.RootFolder;
        var queue = new Queue<(XstFolder Folder, int Depth)>();
        queue.Enqueue((root, 0));
        // We go up to 3 levels deep to find the root folder of the user data.
        const int maxDepth = 2;
        // The search is breadth-first, so the shallowest matching folder wins and its children are
        // returned at once.
        while (queue.Count > 0)
        {
            var (folder, depth) = queue.Dequeue();
            foreach (var sub in folder.Folders)
            {
                // IPM_SUBTREE / Top of — this is the root folder of the Outlook user data.
                if (IsTopOfStore(sub.DisplayName))
                    return sub.Folders;
                // do not search Root - Public Folders (or NON_IPM_SUBTREE) any further
                if (depth < maxDepth && !IsPublicOrSystemRoot(sub.DisplayName))
                    queue.Enqueue((sub, depth + 1));
            }
        }
        // Fallback: the top-level folders are the mailbox folders themselves
        return root.Folders.Where(f => !IsHiddenSystemFolder(f.DisplayName) && !IsPublicOrSystemRoot(f.DisplayName));
    }

    /// <summary>Recognizes Root - Public Folders, NON_IPM_SUBTREE and similar system folders.</summary>
    private static bool IsPublicOrSystemRoot(string? name)
    {
        if (name is null) return false;
        // »Root - Public Folders«, »NON_IPM_SUBTREE« — contain public/global folders.
        return name.StartsWith("Root - Public", StringComparison.OrdinalIgnoreCase)
            || name.Equals("NON_IPM_SUBTREE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Recognizes the root folder of an Outlook data file: »Top of … Folders« (EN/DE).</summary>
    private static bool IsTopOfStore(string? name)
        => name is not null && (name.StartsWith("Top of", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("Oberste Ebene", StringComparison.OrdinalIgnoreCase)
            || name.Equals("IPM_SUBTREE", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A null name counts as hidden. The storage suffix is stripped before the lookup, so "Sync
    /// Issues (This computer only)" matches.
    /// </summary>
    private static bool IsHiddenSystemFolder(string? name)
        => name is null || name.StartsWith("~")
           || HiddenFolders.Contains(name.Replace(" (This computer only)", "")
                                         .Replace(" (Nur dieser Computer)", ""));

    // Removes the storage location suffix »(Nur dieser Computer)« and replaces slashes
    // in the name with »-«, since »/« serves as the path separator.
    private static string Clean(string? name)
    {
        // Every nameless folder gets the same segment, and "a/b" becomes "a-b", so two sibling
        // paths can end up equal.
        if (string.IsNullOrWhiteSpace(name)) return "(ohne Namen)";
        return name.Replace(" (This computer only)", "").Replace(" (Nur dieser Computer)", "")
                   .Replace('/', '-').Trim();
    }

    private IEnumerable<(XstFolder Folder, IReadOnlyList<string> Path)> Walk()
    {
        var stack = new Stack<(XstFolder, IReadOnlyList<string>)>(
            TopFolders().Reverse().Select(f => (f, (IReadOnlyList<string>)new[] { Clean(f.DisplayName) })));
        while (stack.Count > 0)
        {
            var (folder, path) = stack.Pop();
            // The check runs on pop, and a skipped folder's children are never pushed, so a hidden
            // folder hides its whole subtree.
            if (IsHiddenSystemFolder(folder.DisplayName))
                continue;
            yield return (folder, path);
            foreach (var sub in folder.Folders.Reverse())
                stack.Push((sub, path.Append(Clean(sub.DisplayName)).ToArray()));
        }
    }

    // All visible folder paths in tree order.
    public Task<IReadOnlyList<IReadOnlyList<string>>> ListFoldersAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<IReadOnlyList<string>>>(Walk().Select(w => w.Path).ToList());

    public async IAsyncEnumerable<SourceMessage> EnumerateAsync(
        Func<IReadOnlyList<string>, bool>? folderFilter, IProgress<ProgressInfo>? progress,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Both enumerators are disposed in finally blocks, so they are also released when the
        // consumer stops early or is cancelled.
        var walker = Walk().GetEnumerator();
        try
        {
            while (walker.MoveNext())
            {
            var (folder, path) = walker.Current;
            ct.ThrowIfCancellationRequested();
            if (folderFilter is not null && !folderFilter(path))
                continue;
            progress?.Report(new ProgressInfo(
                CoreText.F("Source_FolderStatus", string.Join("/", path)),
                0, 0, CoreText.F("Source_OutlookReading", string.Join("/", path), folder.ContentCount)));
            var messages = folder.Messages.GetEnumerator();
            try
            {
            while (messages.MoveNext())
            {
                var msg = messages.Current;
                ct.ThrowIfCancellationRequested();
                if (!IsMail(msg))
                    continue;
                HeaderList headers;
                // Only BuildHeaders sits in the try, because C# does not allow a yield return
                // inside a try block that has a catch clause.
                try { headers = OutlookMessageConverter.BuildHeaders(msg); }   // read only the header data (cheap)
                catch (Exception ex)   // one unusable message must not stop the whole backup
                {
                    progress?.Report(new ProgressInfo(LogLine: CoreText.F("Import_MessageError", string.Join("/", path), ex.Message)));
                    continue;
                }
                yield return new SourceMessage
                {
                    FolderPath = path,
                    Headers = headers,
                    Size = OutlookMessageConverter.SizeOf(msg),
                    Date = OutlookMessageConverter.DateOf(msg),
                    // The large body — ToMime — only here, when it is really needed.
                    LoadRawAsync = _ => Task.FromResult(OutlookMessageConverter.ToMime(msg, headers)),
                };
            }
            }
            finally { messages.Dispose(); }
            folder.ClearContents();   // release the loaded folder contents: otherwise costs hundreds of MB in huge inboxes
            await Task.Yield();       // let the progress display update
            }
        }
        finally
        {
            walker.Dispose();
        }
    }

    private static bool IsMail(XstMessage m)
    {
        // if PR_MESSAGE_CLASS is missing, the item counts as mail
        var cls = m.PropertyValue(XstReader.ElementProperties.PropertyCanonicalName.PidTagMessageClass) as string ?? "IPM.Note";
        return !new[] { "IPM.Contact", "IPM.DistList", "IPM.Appointment", "IPM.Task", "IPM.StickyNote",
                        "IPM.Activity", "IPM.Configuration", "IPM.Microsoft", "IPM.ContentClassDef",
                        "IPM.InfoPathForm", "IPM.Aggregation" }
            .Any(e => cls.StartsWith(e, StringComparison.OrdinalIgnoreCase));
    }

    public ValueTask DisposeAsync()
    {
        Release();
        return ValueTask.CompletedTask;
    }

    // Closes XstFile's internal read stream (found via reflection).
    // Fallback (Xst version without this field): close XstFile itself.
    private void Release()
    {
        // The field is cleared first, so a second Release or a DisposeAsync after a failed connect
        // does nothing.
        var xst = _xst;
        _xst = null;
        if (xst is null) return;
        var stream = typeof(XstFile).GetField("_ReadStream",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?.GetValue(xst) as Stream;
        // When the field is found, only the read stream is disposed, not the XstFile.
        if (stream is not null) stream.Dispose();
        else { try { xst.Dispose(); } catch { } }
    }

    // Usual locations of Outlook data files, newest first — suggestions for the
    // selection, so that the file does not have to be searched for with a file dialog.
    public static IReadOnlyList<string> FindDataFiles()
    {
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The same file can be reached from more than one location, so results are de-duplicated
        // ignoring case before being sorted by last write time.
        return new[] { Path.Combine(docs, "Outlook-Dateien"), Path.Combine(docs, "Outlook Files"),
                       Path.Combine(lad, "Microsoft", "Outlook") }
            .Where(Directory.Exists)
            .SelectMany(d => Enumerable.Empty<string>().Concat(Glob(d, "*.pst")).Concat(Glob(d, "*.ost")))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(f => new FileInfo(f).LastWriteTimeUtc)
            .ToList();
    }

    private static readonly HashSet<string> HiddenFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        // Outlook system folders — no mailbox content
        "Search Root", "SPAM Search Folder 2", "Finder", "Views", "Common Views", "Shortcuts",
        "Schedule", "Freebusy Data", "Reminders", "To-Do Search", "Tracked Mail Processing",
        "Deferred Action", "Spooler Queue", "ItemProcSearch", "Recoverable Items", "Sync Issues",
        "Synchronisierungsprobleme", "Conversation Action Settings", "Quick Step Settings",
        "ExternalContacts", "PersonMetadata", "Yammer Root", "Files", "Social Activity Notifications",
    };

    /// <summary>
    /// The ToList is inside the try because EnumerateFiles is lazy. Without it, access errors would
    /// surface later, outside this catch.
    /// </summary>
    internal static IEnumerable<string> Glob(string dir, string pattern)
    {
        // on an error (e.g. missing permissions) an empty list instead of aborting
        try { return Directory.EnumerateFiles(dir, pattern, SearchOption.AllDirectories).ToList(); }
        catch (Exception) { return Array.Empty<string>(); }
    }
}
