/*
 * Bounds checks for Reader: Take hands out the next count bytes and advances, refusing negative or
 * overlong counts, and End requires that the whole body was read.
 */
namespace forever.LiveState;

public static partial class LiveStateCodec
{
    ref partial struct Reader
    {
        /// <summary>Bounds-checked slice of the frame body; same rule as PayloadReader.Take.</summary>
        ReadOnlySpan<byte> Take(int count)
        {
            // Testing the remaining length avoids overflowing position + count. For 10 bytes at
            // position 8, a count of 3 fails.
            if (count < 0 || data.Length - position < count) throw new FrameFormatException("payload_truncated");
            var span = data.Slice(position, count);
            position += count;
            return span;
        }
        public void End() { if (position != data.Length) throw new FrameFormatException("payload_trailing_bytes"); }
    }
}
