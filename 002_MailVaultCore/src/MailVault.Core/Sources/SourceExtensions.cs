using System.Runtime.CompilerServices;
using MailVault.Core.Localization;

namespace MailVault.Core.Sources;

public static class SourceExtensions
{
    /// <summary>Ends the messages of one mailbox at damaged data with a log line, so the run goes on with the next.</summary>
    public static async IAsyncEnumerable<SourceMessage> CatchInvalidData(this IAsyncEnumerable<SourceMessage> messages,
        IProgress<ProgressInfo>? progress, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Disposing the enumerator also ends the source mailbox when a FormatException stops the
        // run early.
        await using var e = messages.GetAsyncEnumerator(ct);
        while (true)
        {
            try
            {
                // Only MoveNextAsync is inside the try, because C# forbids yield return inside a
                // try that has a catch. Other exception types still propagate.
                if (!await e.MoveNextAsync()) yield break;
            }
            catch (FormatException ex)
            {
                progress?.Report(new ProgressInfo(LogLine: CoreText.F("Source_InvalidData", ex.Message)));
                yield break;
            }
            yield return e.Current;
        }
    }
}
