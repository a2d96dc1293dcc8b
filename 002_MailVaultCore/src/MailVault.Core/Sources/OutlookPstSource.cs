using MimeKit;

using MailVault.Core.Localization;

using XstReader;

namespace MailVault.Core.Sources;

/// <summary>
/// Quelle für klassische Outlook-Datendateien (.pst/.ost, typisch viele GB).
/// Liest direkt aus der Datei, ohne Outlook: XstReader liefert Ordner und Nachrichten,
/// OutlookMessageConverter baut daraus Header und RFC822. Headerabruf und Bodyabruf
/// sind getrennt, damit der große Body nur bei Bedarf erzeugt wird.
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
        // Outlook hält eine geöffnete .pst gesperrt. XstFile liest lazy; deshalb wird hier
        // einmal zugegriffen, damit eine Sperre jetzt gemeldet wird und nicht erst während des Exports.
        try
        {
            _xst = new XstFile(_file);
            _ = _xst.RootFolder.DisplayName;   // ersten Zugriff erzwingen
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
        var code = ex.HResult & 0xFFFF;
        return code == 32 || code == 33;   // ERROR_SHARING_VIOLATION / LOCK_VIOLATION
    }

    private XstFile Xst => _xst ?? throw new InvalidOperationException(CoreText.T("Source_NotConnected"));

    // Die Benutzerordner liegen unter »Top of …«, »Oberste Ebene …« oder IPM_SUBTREE,
    // teils einige Ebenen tief. Gesucht wird ebenenweise; ohne Treffer gelten die Ordner
    // der obersten Ebene als Postfachordner.
    private IEnumerable<XstFolder> TopFolders()
    {
        var root = Xst.RootFolder;
        var queue = new Queue<(XstFolder Folder, int Depth)>();
        queue.Enqueue((root, 0));
        // Wir gehen bis zu 3 Ebenen tief, um den Wurzelordner der Benutzerdaten zu finden.
        const int maxDepth = 2;
        while (queue.Count > 0)
        {
            var (folder, depth) = queue.Dequeue();
            foreach (var sub in folder.Folders)
            {
                // IPM_SUBTREE / Top of — das ist der Wurzelordner der Outlook-Benutzerdaten.
                if (IsTopOfStore(sub.DisplayName))
                    return sub.Folders;
                // Root - Public Folders (oder NON_IPM_SUBTREE) nicht weiter durchsuchen
                if (depth < maxDepth && !IsPublicOrSystemRoot(sub.DisplayName))
                    queue.Enqueue((sub, depth + 1));
            }
        }
        // Fallback: die Top-Level-Ordner sind direkte Postfachordner
        return root.Folders.Where(f => !IsHiddenSystemFolder(f.DisplayName) && !IsPublicOrSystemRoot(f.DisplayName));
    }

    /// <summary>Erkennt Root - Public Folders, NON_IPM_SUBTREE und ähnliche Systemordner.</summary>
    private static bool IsPublicOrSystemRoot(string? name)
    {
        if (name is null) return false;
        // »Root - Public Folders«, »NON_IPM_SUBTREE« — enthalten öffentliche/globale Ordner.
        return name.StartsWith("Root - Public", StringComparison.OrdinalIgnoreCase)
            || name.Equals("NON_IPM_SUBTREE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Erkennt den Wurzelordner einer Outlook-Datendatei: »Top of … Folders« (EN/DE).</summary>
    private static bool IsTopOfStore(string? name)
        => name is not null && (name.StartsWith("Top of", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("Oberste Ebene", StringComparison.OrdinalIgnoreCase)
            || name.Equals("IPM_SUBTREE", StringComparison.OrdinalIgnoreCase));

    private static bool IsHiddenSystemFolder(string? name)
        => name is null || name.StartsWith("~")
           || HiddenFolders.Contains(name.Replace(" (This computer only)", "")
                                         .Replace(" (Nur dieser Computer)", ""));

    // Entfernt den Speicherort-Zusatz »(Nur dieser Computer)« und ersetzt Schrägstriche
    // im Namen durch »-«, da »/« als Pfadtrenner dient.
    private static string Clean(string? name)
    {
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
            if (IsHiddenSystemFolder(folder.DisplayName))
                continue;
            yield return (folder, path);
            foreach (var sub in folder.Folders.Reverse())
                stack.Push((sub, path.Append(Clean(sub.DisplayName)).ToArray()));
        }
    }

    // Alle sichtbaren Ordnerpfade in Baumreihenfolge.
    public Task<IReadOnlyList<IReadOnlyList<string>>> ListFoldersAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<IReadOnlyList<string>>>(Walk().Select(w => w.Path).ToList());

    public async IAsyncEnumerable<SourceMessage> EnumerateAsync(
        Func<IReadOnlyList<string>, bool>? folderFilter, IProgress<ProgressInfo>? progress,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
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
                try { headers = OutlookMessageConverter.BuildHeaders(msg); }   // nur die Kopfdaten lesen (billig)
                catch (Exception ex)   // eine unbrauchbare Nachricht darf die ganze Sicherung nicht stoppen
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
                    // Der große Body — ToMime — erst hier, wenn er wirklich gebraucht wird.
                    LoadRawAsync = _ => Task.FromResult(OutlookMessageConverter.ToMime(msg, headers)),
                };
            }
            }
            finally { messages.Dispose(); }
            folder.ClearContents();   // geladenen Ordnerinhalt freigeben: spart in riesigen Posteingängen sonst Hunderte MB
            await Task.Yield();       // Fortschrittsanzeige aktualisieren lassen
            }
        }
        finally
        {
            walker.Dispose();
        }
    }

    private static bool IsMail(XstMessage m)
    {
        // fehlt PR_MESSAGE_CLASS, gilt das Element als Mail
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

    // Schließt den internen Lese-Stream von XstFile (per Reflection ermittelt).
    // Fallback (Xst-Version ohne dieses Feld): XstFile selbst schließen.
    private void Release()
    {
        var xst = _xst;
        _xst = null;
        if (xst is null) return;
        var stream = typeof(XstFile).GetField("_ReadStream",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?.GetValue(xst) as Stream;
        if (stream is not null) stream.Dispose();
        else { try { xst.Dispose(); } catch { } }
    }

    // Übliche Speicherorte von Outlook-Datendateien, neueste zuerst — Vorschläge für die
    // Auswahl, damit die Datei nicht per Dateidialog gesucht werden muss.
    public static IReadOnlyList<string> FindDataFiles()
    {
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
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
        // Outlook-Systemordner — kein Postfach-Inhalt
        "Search Root", "SPAM Search Folder 2", "Finder", "Views", "Common Views", "Shortcuts",
        "Schedule", "Freebusy Data", "Reminders", "To-Do Search", "Tracked Mail Processing",
        "Deferred Action", "Spooler Queue", "ItemProcSearch", "Recoverable Items", "Sync Issues",
        "Synchronisierungsprobleme", "Conversation Action Settings", "Quick Step Settings",
        "ExternalContacts", "PersonMetadata", "Yammer Root", "Files", "Social Activity Notifications",
    };

    internal static IEnumerable<string> Glob(string dir, string pattern)
    {
        // bei einem Fehler (z. B. fehlende Rechte) leere Liste statt Abbruch
        try { return Directory.EnumerateFiles(dir, pattern, SearchOption.AllDirectories).ToList(); }
        catch (Exception) { return Array.Empty<string>(); }
    }
}
