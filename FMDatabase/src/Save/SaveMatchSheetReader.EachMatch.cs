using ZstdSharp;

namespace FMDatabase.Save;

public static partial class SaveMatchSheetReader
{
    /// <summary>
    /// Hands every match frame of the entry to <paramref name="action"/>, decompressed, with its
    /// table id, in table order. A frame that does not decompress is skipped.
    /// </summary>
    internal static void EachMatch(byte[] entry, MatchAction action)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(action);
        using var decompressor = new Decompressor();
        foreach (var (id, frame) in Frames(entry))
        {
            byte[] match;
            try
            {
                match = decompressor.Unwrap(frame.Span).ToArray();
            }
            catch (ZstdException)
            {
                continue;
            }

            action(id, match);
        }
    }
}
