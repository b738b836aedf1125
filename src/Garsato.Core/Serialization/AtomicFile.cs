using System.Text;

namespace Garsato.Core.Serialization;

/// <summary>
/// Atomic file writes via temp file + rename, so a crash or an external sync mid-write
/// never leaves a half-written document. UTF-8 without BOM.
/// </summary>
public static class AtomicFile
{
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    public static async Task WriteAllTextAsync(string path, string content, CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(path);
        // The temp file sits beside the target so the rename stays on one volume; a leftover .tmp
        // from a failed run is simply overwritten.
        var temp = fullPath + ".tmp";

        await File.WriteAllTextAsync(temp, content, Utf8NoBom, cancellationToken).ConfigureAwait(false);
        // Only after the full write succeeds is the target replaced, so readers see either the old
        // or the new document.
        File.Move(temp, fullPath, overwrite: true);
    }
}
