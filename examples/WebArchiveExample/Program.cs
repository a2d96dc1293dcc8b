// The desktop program's part of the web access, on its own: opens (or creates) an archive folder,
// optionally imports an mbox file or EML folder, makes sure the web user exists and serves the
// web GUI on 127.0.0.1 until Ctrl+C.
using MailVault.Core;
using MailVault.Core.Localization;
using MailVault.Web;

if (args.Length is < 4 or > 5 || !int.TryParse(args[1], out var port))
{
    Console.Error.WriteLine(CoreText.T("WebExample_Usage"));
    return 1;
}

using var archive = MailArchive.Open(args[0]);
if (args.Length == 5)
{
    var profile = new ArchiveProfile { Type = File.Exists(args[4]) ? ProfileType.Mbox : ProfileType.EmlFolder, Path = args[4] };
    var progress = new Progress<ProgressInfo>(p => { if (p.LogLine is { } line) Console.WriteLine(line); });
    Console.WriteLine(await ImportJob.RunAsync(archive, profile, progress, CancellationToken.None));
}

var users = new WebUserStore(archive.DataDirectory);
if (users.Find(args[2]) is null)
    users.Upsert(new WebUser { UserName = args[2], IsAdmin = true }, args[3]);

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
await using var server = await WebArchiveServer.StartAsync(archive, users,
    new WebServerOptions { Port = port, LanAccess = false, Log = Console.WriteLine });
try { await Task.Delay(Timeout.Infinite, stop.Token); }
catch (OperationCanceledException) { }
return 0;
