/*
 * Turns a string into a fixed 29x29 QR-style module grid and can paint that grid into a bitmap.
 * EncodeVersion3M builds 44 data codewords from the UTF-8 bytes, appends 26 Reed-Solomon
 * codewords, draws the fixed patterns, then lays the 70 codewords into the free cells. Two
 * same-sized grids travel together: module colours and a function mask marking cells that
 * placement and masking must leave alone, so DrawFunctionPatterns has to run before PlaceCodewords
 * and ApplyMask. Each of the eight masks is tried on a copy, given its format bits and scored, and
 * the lowest-scoring grid is returned; RenderBitmap scales it up with a margin.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrineRia.App;

// Minimal QR Code Model 2, Version 3-M, Byte mode.
// Encodes up to 42 bytes.
//
// QR structure notes (for future maintainers):
//  - Version 3 (29x29 modules), Error correction level M (15%)
//  - Data codewords: 44, EC codewords: 26, total 70
//  - Format: Byte mode, standard ISO 18004
public static class QrCodeRenderer
{
    /// <summary>
    /// Grids are indexed [row, column], that is [y, x], everywhere in this class.
    /// </summary>
    private const int Size = 29;             // Version 3 = 29x29
    private const int DataCodewords = 44;    // Version 3-M data capacity
    private const int EcCodewords = 26;      // Version 3-M error correction codewords

    // Format information bits for error correction level M, indexed by mask pattern
    private static readonly int[] FormatBitsM =
    {
        0b101010000010010,
        0b101000100100101,
        0b101111001111100,
        0b101101101001011,
        0b100010111111001,
        0b100000011001110,
        0b100111110010111,
        0b100101010100000,
    };

    /// <summary>
    /// Payloads whose UTF-8 form exceeds 42 bytes are rejected; non-ASCII characters take several
    /// bytes each, so the character limit can be lower than 42.
    /// </summary>
    public static bool[,] EncodeVersion3M(string payload)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(payload);
        if (bytes.Length > 42)
        {
            throw new ArgumentException("Payload exceeds Version 3-M byte capacity (42 bytes).", nameof(payload));
        }

        var dataCodewords = BuildDataCodewords(bytes);
        // The error-correction bytes are computed over all 44 data codewords as one block and
        // appended after them.
        var ecCodewords = ComputeReedSolomon(dataCodewords, EcCodewords);
        var allCodewords = new byte[DataCodewords + EcCodewords];
        Array.Copy(dataCodewords, 0, allCodewords, 0, DataCodewords);
        Array.Copy(ecCodewords, 0, allCodewords, DataCodewords, EcCodewords);

        var modules = new bool[Size, Size];
        var functionModules = new bool[Size, Size];
        // The fn grid must be complete before PlaceCodewords consults it to skip reserved cells.
        DrawFunctionPatterns(modules, functionModules);
        PlaceCodewords(modules, functionModules, allCodewords);

        // Try each mask, pick lowest penalty
        var bestPenalty = int.MaxValue;
        bool[,]? bestModules = null;

        for (var mask = 0; mask < 8; mask++)
        {
            // ApplyMask returns a fresh copy, so every mask starts from the same unmasked grid and
            // the format bits written next land only on that copy.
            var masked = ApplyMask(modules, functionModules, mask);
            // Format bits are written before scoring so their modules count toward this mask's
            // penalty.
            DrawFormatBits(masked, FormatBitsM[mask]);
            var penalty = ComputePenalty(masked);
            // Strict comparison keeps the lowest-numbered mask on ties; mask 0 always beats
            // int.MaxValue, so bestModules is set after the loop.
            if (penalty < bestPenalty)
            {
                bestPenalty = penalty;
                bestModules = masked;
            }
        }

        return bestModules!;
    }

    /// <summary>
    /// Output is square with a 3-module light margin on every side, 35 modules across. Scale is
    /// integer pixelSize/35 with a floor of 2, so the image is often smaller than pixelSize: 180
    /// gives scale 5 and 175 pixels; 50 gives 2 and 70 pixels.
    /// </summary>
    public static System.Windows.Media.Imaging.BitmapSource RenderBitmap(string payload, int pixelSize = 180)
    {
        var modules = EncodeVersion3M(payload);
        var quietZone = 3;
        var totalModules = Size + quietZone * 2;
        var scale = Math.Max(2, pixelSize / totalModules);
        var renderSize = totalModules * scale;
        var pixels = new byte[renderSize * renderSize * 4];

        // Every pixel starts opaque white; only dark modules are painted afterwards.
        for (var i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = 255;
            pixels[i + 1] = 255;
            pixels[i + 2] = 255;
            pixels[i + 3] = 255;
        }

        for (var y = 0; y < Size; y++)
        {
            for (var x = 0; x < Size; x++)
            {
                if (!modules[y, x])
                {
                    continue;
                }

                var baseX = (x + quietZone) * scale;
                var baseY = (y + quietZone) * scale;
                for (var sy = 0; sy < scale; sy++)
                {
                    var row = (baseY + sy) * renderSize * 4;
                    for (var sx = 0; sx < scale; sx++)
                    {
                        // Bgra32 stores blue, green, red, alpha in that order, so the dark colour
                        // is blue 26, green 26, red 28, fully opaque.
                        var i = row + (baseX + sx) * 4;
                        pixels[i] = 26;
                        pixels[i + 1] = 26;
                        pixels[i + 2] = 28;
                        pixels[i + 3] = 255;
                    }
                }
            }
        }

        // Stride is renderSize*4 bytes per row, matching the index math above.
        var bitmap = BitmapSource.Create(renderSize, renderSize, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, pixels, renderSize * 4);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Packs mode bits 0100, an 8-bit length and each byte MSB first, then up to 4 terminator
    /// zeros, zeros to a byte boundary, and alternating pad bytes up to 352 bits. Example: 10 bytes
    /// give 4+8+80 = 92 bits, the terminator makes 96 (12 bytes), then 32 pad bytes fill the rest.
    /// A 42-byte payload reaches 348 bits and the terminator lands exactly on 352.
    /// </summary>
    private static byte[] BuildDataCodewords(byte[] payload)
    {
        var bits = new List<int>(DataCodewords * 8);
        AppendBits(bits, 0b0100, 4);  // Byte mode indicator
        AppendBits(bits, payload.Length, 8);
        foreach (var b in payload)
        {
            AppendBits(bits, b, 8);
        }

        var dataBitCapacity = DataCodewords * 8;
        var terminatorBits = Math.Min(4, dataBitCapacity - bits.Count);
        AppendBits(bits, 0, terminatorBits);
        while (bits.Count % 8 != 0)
        {
            bits.Add(0);
        }

        // Pad with 0xEC 0x11 alternating until capacity
        var padBytes = new byte[] { 0b11101100, 0b00010001 };
        var padIndex = 0;
        while (bits.Count < dataBitCapacity)
        {
            // padIndex & 1 alternates 0,1,0,1, so the two pad bytes take turns starting with the
            // first.
            AppendBits(bits, padBytes[padIndex++ & 1], 8);
        }

        var codewords = new byte[DataCodewords];
        for (var i = 0; i < DataCodewords; i++)
        {
            var val = 0;
            for (var j = 0; j < 8; j++)
            {
                val = (val << 1) | bits[i * 8 + j];
            }
            codewords[i] = (byte)val;
        }

        return codewords;
    }

    /// <summary>
    /// Appends the low count bits of value, most significant first; count 0 appends nothing.
    /// </summary>
    private static void AppendBits(List<int> bits, int value, int count)
    {
        for (var i = count - 1; i >= 0; i--)
        {
            bits.Add((value >> i) & 1);
        }
    }

    /// <summary>
    /// Builds the generator with roots 2^0 to 2^(ecCount-1) in GF(256), then divides the data by it
    /// with a shift register; the ecCount-byte remainder, highest degree first, is the
    /// error-correction output.
    /// </summary>
    private static byte[] ComputeReedSolomon(byte[] data, int ecCount)
    {
        // Generator polynomial g(x) = prod_{i=0}^{ecCount-1} (x - alpha^i)
        // gen[j] holds the coefficient of x^j
        var gen = new byte[ecCount + 1];
        gen[0] = 1;
        var root = (byte)1;
        for (var i = 0; i < ecCount; i++)
        {
            // Multiplies the polynomial by (x + root): each coefficient becomes itself times root
            // XOR the next lower one; walking j downward reads gen[j-1] before it changes.
            for (var j = i + 1; j >= 1; j--)
            {
                gen[j] = (byte)(GfMultiply(gen[j], root) ^ gen[j - 1]);
            }
            gen[0] = GfMultiply(gen[0], root);
            root = GfMultiply(root, 2);
        }

        // Coefficients below the leading term, highest degree first
        var genCoef = new byte[ecCount];
        for (var i = 0; i < ecCount; i++)
        {
            // Drops the leading coefficient gen[ecCount], which is 1, and reverses the rest so
            // genCoef[0] lines up with ec[0].
            genCoef[i] = gen[ecCount - 1 - i];
        }

        var ec = new byte[ecCount];
        foreach (var b in data)
        {
            // factor is the coefficient leaving the register; shifting ec left and XORing factor
            // times the generator keeps ec as the running remainder.
            var factor = (byte)(b ^ ec[0]);
            Array.Copy(ec, 1, ec, 0, ecCount - 1);
            ec[ecCount - 1] = 0;
            for (var i = 0; i < ecCount; i++)
            {
                ec[i] ^= GfMultiply(genCoef[i], factor);
            }
        }

        return ec;
    }

    /// <summary>
    /// Carry-less multiply: XORs in a for each set bit of b while doubling a; when doubling pushes
    /// the top bit out, XOR with 0x1d folds it back into eight bits. Multiplying by 0 gives 0.
    /// </summary>
    private static byte GfMultiply(byte a, byte b)
    {
        var result = 0;
        for (var i = 0; i < 8; i++)
        {
            if ((b & 1) != 0)
            {
                result ^= a;
            }
            var hasMsb = (a & 0x80) != 0;
            a <<= 1;
            if (hasMsb)
            {
                a ^= 0x1d;
            }

            b >>= 1;
        }

        return (byte)result;
    }

    /// <summary>
    /// Later writes overwrite earlier ones: finders cover the ends of the timing lines. The format
    /// area is only reserved in fn here; its colours come from DrawFormatBits on each masked copy.
    /// </summary>
    private static void DrawFunctionPatterns(bool[,] m, bool[,] fn)
    {
        // Timing patterns
        for (var i = 0; i < Size; i++)
        {
            // Row 6 and column 6 alternate, dark at even indices.
            SetFn(m, fn, 6, i, (i & 1) == 0);
            SetFn(m, fn, i, 6, (i & 1) == 0);
        }

        // Finder patterns
        DrawFinder(m, fn, 0, 0);
        // x0=22, y0=0 is the top-right corner; the next call places the bottom-left one.
        DrawFinder(m, fn, Size - 7, 0);
        DrawFinder(m, fn, 0, Size - 7);

        // Alignment pattern for Version 3: one at (22, 22)
        for (var dy = -2; dy <= 2; dy++)
        {
            for (var dx = -2; dx <= 2; dx++)
            {
                var dist = Math.Max(Math.Abs(dx), Math.Abs(dy));
                // Chebyshev distance 0 or 2 is dark and 1 is light, giving a 5x5 pattern centred
                // on column 22, row 22.
                SetFn(m, fn, 22 + dx, 22 + dy, dist != 1);
            }
        }

        // Reserve format info modules
        for (var i = 0; i <= 8; i++)
        {
            if (i != 6)
            {
                fn[8, i] = true;
                fn[i, 8] = true;
            }
        }

        // Reserves row 8, columns 21 to 28, and column 8, rows 21 to 28, for the second format
        // copy.
        for (var i = 0; i < 8; i++)
        {
            fn[8, Size - 1 - i] = true;
            fn[Size - 1 - i, 8] = true;
        }

        // Column 8, row 21 becomes a fixed dark cell; DrawFormatBits only writes rows 22 to 28 of
        // column 8, so it keeps its colour.
        SetFn(m, fn, 8, Size - 8, true);
    }

    /// <summary>
    /// Draws a 7x7 finder with its corner at (x0, y0): dark outer ring and dark 3x3 centre. The
    /// -1..7 range also paints a one-module light border, clipped at the grid edge.
    /// </summary>
    private static void DrawFinder(bool[,] m, bool[,] fn, int x0, int y0)
    {
        for (var dy = -1; dy <= 7; dy++)
        {
            for (var dx = -1; dx <= 7; dx++)
            {
                var x = x0 + dx;
                var y = y0 + dy;
                if (x < 0 || x >= Size || y < 0 || y >= Size)
                {
                    continue;
                }

                var dark = dx >= 0 && dx <= 6 && dy >= 0 && dy <= 6
                    && (dx == 0 || dx == 6 || dy == 0 || dy == 6 || (dx >= 2 && dx <= 4 && dy >= 2 && dy <= 4));
                SetFn(m, fn, x, y, dark);
            }
        }
    }

    private static void SetFn(bool[,] m, bool[,] fn, int x, int y, bool dark)
    {
        m[y, x] = dark;
        fn[y, x] = true;
    }

    /// <summary>
    /// Fills free cells in two-column strips from the right edge, bottom-up first and reversing
    /// each strip, right column of the pair before the left. Bits are read MSB first; free cells
    /// left after all 560 bits are set light.
    /// </summary>
    private static void PlaceCodewords(bool[,] m, bool[,] fn, byte[] codewords)
    {
        var bitIdx = 0;
        var totalBits = codewords.Length * 8;
        var upward = true;

        // Scan right-to-left in 2-column pairs, alternating upward and downward
        for (var col = Size - 1; col >= 1; col -= 2)
        {
            // Column 6 is the vertical timing line, so this strip shifts to columns 5 and 4 and
            // the loop continues with 3-2 and 1-0.
            if (col == 6)
            {
                col = 5; // skip the vertical timing column
            }

            for (var row = 0; row < Size; row++)
            {
                var y = upward ? Size - 1 - row : row;
                for (var dx = 0; dx < 2; dx++)
                {
                    var x = col - dx;
                    if (fn[y, x])
                    {
                        continue;
                    }

                    var dark = false;
                    if (bitIdx < totalBits)
                    {
                        dark = ((codewords[bitIdx >> 3] >> (7 - (bitIdx & 7))) & 1) != 0;
                        bitIdx++;
                    }

                    m[y, x] = dark;
                }
            }

            upward = !upward;
        }
    }

    private static bool[,] ApplyMask(bool[,] baseModules, bool[,] fn, int mask)
    {
        var masked = (bool[,])baseModules.Clone();
        for (var y = 0; y < Size; y++)
        {
            for (var x = 0; x < Size; x++)
            {
                if (fn[y, x])
                {
                    continue;
                }

                // Each mask number selects a condition on x and y; cells where it holds are
                // inverted, and unknown numbers invert nothing.
                var invert = mask switch
                {
                    0 => (x + y) % 2 == 0,
                    1 => y % 2 == 0,
                    2 => x % 3 == 0,
                    3 => (x + y) % 3 == 0,
                    4 => (y / 2 + x / 3) % 2 == 0,
                    5 => (y * x % 2 + y * x % 3) == 0,
                    6 => ((y * x % 2 + y * x % 3) & 1) == 0,
                    7 => ((x + y) % 2 + y * x % 3) % 2 == 0,
                    _ => false
                };

                if (invert)
                {
                    masked[y, x] = !masked[y, x];
                }
            }
        }

        return masked;
    }

    /// <summary>
    /// Writes the 15 format bits, bit 14 most significant, twice. Row 8 columns 0..5 take bits
    /// 14..9, columns 7 and 8 bits 8 and 7; column 8 rows 7 and 5..0 take bits 6..0, skipping
    /// timing row 6. Row 8 columns 28..21 take bits 0..7, and column 8 rows 28..22 take bits 14..8.
    /// </summary>
    private static void DrawFormatBits(bool[,] m, int format)
    {
        bool Bit(int idx) => ((format >> idx) & 1) != 0;

        // Format bits placement around top-left finder
        // Row 8 (x=0..5)
        for (var i = 0; i <= 5; i++)
        {
            m[8, i] = Bit(14 - i);
        }

        m[8, 7] = Bit(8);
        m[8, 8] = Bit(7);
        m[7, 8] = Bit(6);
        for (var i = 0; i <= 5; i++)
        {
            m[5 - i, 8] = Bit(5 - i);
        }

        // Second copy: below the top-right finder and beside the bottom-left finder
        for (var i = 0; i < 8; i++)
        {
            m[8, Size - 1 - i] = Bit(i);
        }

        for (var i = 0; i < 7; i++)
        {
            m[Size - 1 - i, 8] = Bit(14 - i);
        }
    }

    /// <summary>
    /// Lower is better. A same-colour run scores 3 on reaching 5 and 1 per further module, so a run
    /// of 7 scores 5; rows and columns are counted separately. Every 2x2 same-colour square scores
    /// 3, overlaps included, so a solid 3x3 block adds 12.
    /// </summary>
    private static int ComputePenalty(bool[,] m)
    {
        var penalty = 0;

        // Rule 1: Runs of 5+ same-color modules (horizontal)
        for (var y = 0; y < Size; y++)
        {
            var runLen = 1;
            for (var x = 1; x < Size; x++)
            {
                if (m[y, x] == m[y, x - 1])
                {
                    runLen++;
                    if (runLen == 5)
                    {
                        penalty += 3;
                    }
                    else if (runLen > 5)
                    {
                        penalty += 1;
                    }
                }
                else
                {
                    runLen = 1;
                }
            }
        }

        // Rule 1: Runs of 5+ same-color modules (vertical)
        for (var x = 0; x < Size; x++)
        {
            var runLen = 1;
            for (var y = 1; y < Size; y++)
            {
                if (m[y, x] == m[y - 1, x])
                {
                    runLen++;
                    if (runLen == 5)
                    {
                        penalty += 3;
                    }
                    else if (runLen > 5)
                    {
                        penalty += 1;
                    }
                }
                else
                {
                    runLen = 1;
                }
            }
        }

        // Rule 2: 2x2 blocks of same color
        for (var y = 0; y < Size - 1; y++)
        {
            for (var x = 0; x < Size - 1; x++)
            {
                if (m[y, x] == m[y, x + 1] && m[y, x] == m[y + 1, x] && m[y, x] == m[y + 1, x + 1])
                {
                    penalty += 3;
                }
            }
        }

        return penalty;
    }
}
