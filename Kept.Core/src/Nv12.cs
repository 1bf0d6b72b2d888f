/*
 * Converts an NV12 picture into 4-byte BGRA pixels with fixed-point integer arithmetic. The
 * picture is a full-size luma plane of `rows` lines followed by one interleaved UV plane at half
 * resolution. The flag picks BT.709 coefficients or a second set.
 */
namespace Kept.Core;

// NV12 to BGRA, in integers.
internal static class Nv12
{
    internal static void ToBgra(
        ReadOnlySpan<byte> nv12, int stride, int rows, int width, int height, bool bt709, Span<byte> bgra)
    {
        // Each chroma row holds U,V pairs, so its width is rounded up to even (width 5 needs 6
        // bytes); chroma rows are half the height rounded up (height 5 gives 3).
        var chromaWidth = (width + 1L) & ~1L;
        var chromaHeight = (height + 1L) / 2;

        if (width <= 0 || height <= 0 || stride < chromaWidth || rows < height
            || nv12.Length < stride * (rows + chromaHeight)
            || bgra.Length < (long)width * height * 4)
        {
            throw new ArgumentException("Invalid NV12 picture.");
        }

        // Coefficients are scaled by 1024, and the +512 before >> 10 rounds to nearest.
        var cr = bt709 ? 1836 : 1634;
        var cgV = bt709 ? 218 : 401;
        var cgU = bt709 ? 546 : 832;
        var cb = bt709 ? 2163 : 2066;
        var uvBase = stride * rows;

        for (var row = 0; row < height; row++)
        {
            var lumaRow = row * stride;
            var chromaRow = uvBase + (row / 2) * stride;
            var output = row * width * 4;

            for (var column = 0; column < width; column++)
            {
                // Luma is offset by 16 and scaled by 1192, about 1.164 × 1024.
                var c = 1192 * (nv12[lumaRow + column] - 16);
                // One U,V pair serves two columns, so columns 4 and 5 both read chroma at offset
                // 4.
                var chroma = chromaRow + (column & ~1);
                var d = nv12[chroma] - 128;
                var e = nv12[chroma + 1] - 128;

                bgra[output++] = Clamp((c + (cb * d) + 512) >> 10);
                bgra[output++] = Clamp((c - (cgV * d) - (cgU * e) + 512) >> 10);
                bgra[output++] = Clamp((c + (cr * e) + 512) >> 10);
                bgra[output++] = 255;
            }
        }
    }

    private static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);
}
