/*
 * Carries one message to a reader callback: its position, and its bytes or a prepared file.
 */
namespace AlleLix.Engine.Mbox;

public sealed class MboxEmailBlock
{
    public long Offset;
    public byte[]? RawBytes;
    public string? PreparedEmlPath;
}
