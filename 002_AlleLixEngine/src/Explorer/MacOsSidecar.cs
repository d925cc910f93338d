/*
 * Decides whether a path should be skipped as a desktop or archive side file rather than read as
 * mail. ShouldSkipPath works on the name alone: known system file names, a "._" prefix, or a
 * "__MACOSX" directory anywhere in the path. LooksLikeAppleDoubleFile checks content instead,
 * reading the first four bytes and comparing them with AppleDoubleMagic.
 */
namespace AlleLix.Engine.Explorer;

/// <summary>
/// Detects macOS resource-fork / AppleDouble sidecars that are not real mail files.
/// </summary>
internal static class MacOsSidecar
{
    private static readonly byte[] AppleDoubleMagic = [0x00, 0x05, 0x16, 0x07];

    public static bool ShouldSkipPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // Only the final name is tested for the "._" prefix and the system file names.
        ReadOnlySpan<char> span = System.IO.Path.GetFileName(path.AsSpan());
        if (span.StartsWith("._", StringComparison.Ordinal) ||
            span.Equals(".DS_Store", StringComparison.OrdinalIgnoreCase) ||
            span.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase) ||
            span.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
            return true;

        ReadOnlySpan<char> rest = path.AsSpan();
        // Walks every segment, splitting on both slash styles, so "x/__MACOSX/y.eml" is skipped at
        // any depth.
        while (!rest.IsEmpty)
        {
            var sep = rest.IndexOfAny('\\', '/');
            var segment = sep >= 0 ? rest[..sep] : rest;
            if (segment.Equals("__MACOSX", StringComparison.OrdinalIgnoreCase))
                return true;
            rest = sep >= 0 ? rest[(sep + 1)..] : ReadOnlySpan<char>.Empty;
        }

        return false;
    }

    /// <summary>True if bytes look like an AppleDouble header (quick heuristic).</summary>
    public static bool LooksLikeAppleDouble(ReadOnlySpan<byte> header)
    {
        // Headers shorter than the magic cannot match.
        if (header.Length < AppleDoubleMagic.Length)
            return false;
        for (var i = 0; i < AppleDoubleMagic.Length; i++)
        {
            if (header[i] != AppleDoubleMagic[i])
                return false;
        }
        return true;
    }

    public static bool LooksLikeAppleDoubleFile(string path)
    {
        try
        {
            if (!File.Exists(path))
                return false;
            Span<byte> buf = stackalloc byte[4];
            // ReadWrite sharing lets the check open a file that another process has open for
            // writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var read = fs.Read(buf);
            // A short read (fewer than 4 bytes) counts as no match, and any I/O error returns
            // false.
            return read >= 4 && LooksLikeAppleDouble(buf);
        }
        catch
        {
            return false;
        }
    }
}
