using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace PelviTro.Export;

/// <summary>
/// A small, dependency-free PDF writer.
///
/// PDF is rendered at 72 points per inch, with the origin at the bottom-left
/// corner of the page — so every call below converts from the "top-left of the
/// page" coordinate system that reads naturally when laying a document out.
///
/// Only Helvetica (regular and bold) is used, which ships in every PDF reader,
/// so the produced files need no embedded fonts.
///
/// Every page shares one set of resources: both fonts and the Flate-compressed
/// images (PNG only — re-encoded to RGB, alpha composited over white).
/// </summary>
public sealed class PdfBuilder
{
    private static readonly int[] Helvetica =
    {
        // Widths (1/1000 em) for 0x20..0x7E, from the Adobe Helvetica metrics.
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
        1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
        333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
        556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584,
    };

    private readonly double _w;
    private readonly double _h;
    private readonly double _marginL;
    private readonly double _marginR;
    private readonly double _marginT;
    private readonly double _marginB;

    // Draw operations for the page being written.
    private StringBuilder _cur;
    private double _y;                 // current y, measured down from the top
    private readonly List<StringBuilder> _pages = new();

    // One XObject per drawn image, shared across pages, in drawing order.
    private readonly List<PdfImage> _images = new();

    /// <summary>
    /// The defaults are A4 in points, with 0.75-inch margins.
    /// </summary>
    public PdfBuilder(double pageWidth = 595.28, double pageHeight = 841.89, double margin = 54)
    {
        _w = pageWidth;
        _h = pageHeight;
        _marginL = _marginR = _marginT = _marginB = margin;
        // The first page exists from the start, so drawing never finds _cur unset.
        NewPage();
    }

    public double ContentWidth => _w - _marginL - _marginR;
    public double Left => _marginL;
    public double Right => _w - _marginR;

    /// <summary>Starts a new page.</summary>
    public void NewPage()
    {
        _cur = new StringBuilder();
        _pages.Add(_cur);
        _y = _marginT;
    }

    /// <summary>Starts a new page if fewer than <paramref name="height"/> remain.</summary>
    public void Reserve(double height)
    {
        // Only _y moves. A block taller than the whole content area still gets just one fresh page
        // and is not split.
        if (_y + height > _h - _marginB) NewPage();
    }

    /// <summary>
    /// There is no Reserve here. If this passes the bottom margin, the next drawing call starts a
    /// new page.
    /// </summary>
    public void Space(double height) => _y += height;

    /// <summary>A single text line.</summary>
    public void Text(
        string text,
        double size = 11,
        bool bold = false,
        PdfAlign align = PdfAlign.Left,
        PdfColor? color = null,
        double? leading = null,
        double indent = 0)
    {
        text ??= string.Empty;
        // By default, 11 pt text advances 14.85 pt.
        var rise = leading ?? size * 1.35;
        Reserve(rise);
        DrawLine(text, size, bold, align, color ?? PdfColor.Black, indent);
        _y += rise;
    }

    /// <summary>Two texts on one line, the second right-aligned to the margin.</summary>
    public void Row(
        string left,
        string right,
        double size = 11,
        bool bold = false,
        PdfColor? leftColor = null,
        PdfColor? rightColor = null,
        double? leading = null)
    {
        var rise = leading ?? size * 1.4;
        Reserve(rise);
        // The baseline sits size points below _y, so the text's top lands near the current
        // position.
        DrawText(left, _marginL, _y + size, size, bold, leftColor ?? PdfColor.Black);
        var width = Measure(right, size, bold);
        DrawText(right, Right - width, _y + size, size, bold, rightColor ?? PdfColor.Black);
        _y += rise;
    }

    /// <summary>Two texts on one line, each with its own size/weight/color.</summary>
    public void RowStyled(
        string left, double leftSize, bool leftBold, PdfColor leftColor,
        string right, double rightSize, bool rightBold, PdfColor rightColor,
        double? leading = null)
    {
        var tallest = Math.Max(leftSize, rightSize);
        var rise = leading ?? tallest * 1.4;
        Reserve(rise);
        DrawText(left, _marginL, _y + tallest, leftSize, leftBold, leftColor);
        var width = Measure(right, rightSize, rightBold);
        DrawText(right, Right - width, _y + tallest, rightSize, rightBold, rightColor);
        _y += rise;
    }

    /// <summary>Greedy word wrapping across the content width.</summary>
    public void Wrapped(string text, double size = 11, bool bold = false, PdfColor? color = null, double indent = 0)
    {
        if (string.IsNullOrEmpty(text)) return;
        var maxWidth = ContentWidth - indent;
        // Only spaces separate words, and runs of spaces count as one.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var current = new StringBuilder();
        foreach (var word in words)
        {
            var candidate = current.Length == 0 ? word : $"{current} {word}";
            // A word wider than the line on its own is placed alone on a line, unsplit. A break
            // only happens once text is already waiting.
            if (Measure(candidate, size, bold) > maxWidth && current.Length > 0)
            {
                Text(current.ToString(), size, bold, color: color, indent: indent);
                current.Clear().Append(word);
            }
            else
            {
                current.Clear().Append(candidate);
            }
        }
        if (current.Length > 0) Text(current.ToString(), size, bold, color: color, indent: indent);
    }

    /// <summary>
    /// One row of a table: each cell sits at its own left edge and is aligned
    /// within its own column width. The row is <paramref name="leading"/> deep.
    /// </summary>
    public void TableRow(
        IReadOnlyList<PdfCell> cells,
        double size = 10.5,
        bool bold = false,
        PdfColor? color = null,
        double? leading = null)
    {
        var rise = leading ?? size * 1.7;
        Reserve(rise);
        var ink = color ?? PdfColor.Black;
        var baseline = _y + size;
        foreach (var cell in cells)
        {
            var width = Measure(cell.Text, size, bold);
            // Text 40 wide, centred in a 100-wide cell at X 300, starts at 330.
            var x = cell.Align switch
            {
                PdfAlign.Center => cell.X + (cell.Width - width) / 2,
                PdfAlign.Right => cell.X + cell.Width - width,
                _ => cell.X,
            };
            DrawText(cell.Text, x, baseline, size, bold, ink);
        }
        _y += rise;
    }

    /// <summary>A thin horizontal rule spanning the content width.</summary>
    public void Rule(PdfColor? color = null, double thickness = 0.7, double padding = 4)
    {
        Reserve(padding * 2);
        _y += padding;
        var c = color ?? PdfColor.Line;
        // The line is drawn halfway through the reserved band, with padding above and padding
        // below.
        var yPdf = F(_h - _y);
        // The stroke colour and width set here stay in effect for later strokes on this page,
        // since nothing saves or restores graphics state.
        _cur.Append(CultureInfo.InvariantCulture,
                $"{c.R:0.###} {c.G:0.###} {c.B:0.###} RG {thickness:0.##} w ")
            .Append(CultureInfo.InvariantCulture,
                $"{F(_marginL)} {yPdf} m {F(Right)} {yPdf} l S\n");
        _y += padding;
    }

    /// <summary>Places a pre-measured image, top edge at the current position.</summary>
    public double Image(PdfImage img, double drawWidth, double x)
    {
        // Height keeps the aspect ratio: a 400×300 image drawn 200 wide is 150 tall. Width is
        // never zero, because TryDecodePng is the only way to create an image and it rejects zero.
        var drawHeight = drawWidth * img.Height / img.Width;
        Reserve(drawHeight);
        // Each call adds its own XObject, so drawing the same PdfImage twice embeds its stream
        // twice.
        var name = "/Im" + _images.Count;
        _images.Add(img);
        var yPdf = F(_h - (_y + drawHeight));
        // cm maps the unit square to the draw size with its bottom-left at (x, yPdf), so yPdf is
        // the image's bottom edge.
        _cur.Append(
            $"q {F(drawWidth)} 0 0 {F(drawHeight)} {F(x)} {yPdf} cm {name} Do Q\n");
        _y += drawHeight;
        return drawHeight;
    }

    /// <summary>A filled square, <paramref name="side"/> points on each edge.</summary>
    public void FillBox(double x, double side, PdfColor color)
    {
        // The position is not advanced, so text can follow beside the box on the same line.
        Reserve(side);
        var yPdf = F(_h - (_y + side));
        _cur.Append(CultureInfo.InvariantCulture,
            $"{color.R:0.###} {color.G:0.###} {color.B:0.###} rg " +
            $"{F(x)} {yPdf} {F(side)} {F(side)} re f\n");
    }

    /// <summary>
    /// A boxed, right-aligned stamp in bold text.
    /// </summary>
    public void Stamp(string text, PdfColor color, double size = 15)
    {
        // There is 12 pt of padding on each side. At size 15 the box is 29 tall, or 35 with the
        // gap below.
        var width = Measure(text, size, bold: true) + 24;
        var height = size + 14;
        Reserve(height + 6);
        var x = Right - width;
        var yPdf = F(_h - (_y + height));
        _cur.Append(CultureInfo.InvariantCulture,
            $"{color.R:0.###} {color.G:0.###} {color.B:0.###} RG 1.8 w " +
            $"{F(x)} {yPdf} {F(width)} {F(height)} re S\n");
        DrawText(text, x + 12, _y + 7 + size * 0.82, size, bold: true, color);
        _y += height + 6;
    }

    // ---- drawing ------------------------------------------------------------

    private void DrawLine(string text, double size, bool bold, PdfAlign align, PdfColor color, double indent)
    {
        var x = align switch
        {
            PdfAlign.Center => _marginL + (ContentWidth - Measure(text, size, bold)) / 2,
            PdfAlign.Right => Right - Measure(text, size, bold),
            _ => _marginL + indent,
        };
        DrawText(text, x, _y + size, size, bold, color);
    }

    private void DrawText(string text, double x, double baselineFromTop, double size, bool bold, PdfColor color)
    {
        if (string.IsNullOrEmpty(text)) return;
        var face = bold ? "/F2" : "/F1";
        var yPdf = _h - baselineFromTop;
        // Each show opens its own text object, so Td positions it from the origin.
        _cur.Append(CultureInfo.InvariantCulture,
                $"BT {face} {size:0.##} Tf {color.R:0.###} {color.G:0.###} {color.B:0.###} rg ")
            .Append(CultureInfo.InvariantCulture,
                $"{F(x)} {F(yPdf)} Td ({Escape(text)}) Tj ET\n");
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator, since a comma would split an operand
    /// in two.
    /// </summary>
    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Width of <paramref name="text"/> in Helvetica, in points.</summary>
    public double Measure(string text, double size, bool bold = false)
    {
        double units = 0;
        foreach (var ch in text) units += WidthOf(ch);
        // Widths are thousandths of the font size. "Hi" at 11 pt is (722 + 222) / 1000 × 11 ≈
        // 10.38 pt.
        return units / 1000d * size;
    }

    private static int WidthOf(char ch)
    {
        // Index 0 is the space; the table holds 95 widths, ' ' through '~'. Characters neither
        // here nor in the list below count as 556.
        if (ch is >= ' ' and <= '~') return Helvetica[ch - 0x20];
        return ch switch
        {
            '–' => 556,
            '×' => 584,
            '·' => 278,
            '—' => 1000,
            '€' => 556,
            '’' => 222,
            '”' or '“' => 333,
            _ => 556,
        };
    }

    /// <summary>
    /// A PDF literal string, with the three characters that would otherwise end
    /// it escaped.
    ///
    /// Non-ASCII characters go out as WinAnsi codes, one octal escape each — the
    /// encoding both fonts declare. Characters WinAnsi cannot carry become '?'.
    /// </summary>
    private static string Escape(string text)
    {
        var sb = new StringBuilder(text.Length + 8);
        foreach (var ch in text)
        {
            switch (ch)
            {
                case '\\': sb.Append(@"\\"); continue;
                case '(': sb.Append(@"\("); continue;
                case ')': sb.Append(@"\)"); continue;
                case '\r': continue;
                // Text draws a single line, so line breaks become spaces and carriage returns are
                // dropped.
                case '\n': sb.Append(' '); continue;
            }
            // Below 0x80 a char is its own WinAnsi code. Above it, '€' becomes code 128 and is
            // written as \200.
            if (ch < 0x80) sb.Append(ch);
            else
            {
                // Always three octal digits, so a following digit is not read
                // as part of the escape.
                var octal = Convert.ToString(WinAnsi(ch), 8).PadLeft(3, '0');
                sb.Append('\\').Append(octal);
            }
        }
        return sb.ToString();
    }

    // WinAnsiEncoding codes for the non-ASCII glyphs measured above. Everything
    // else up to 255 is already its own code.
    private static int WinAnsi(char ch) => ch switch
    {
        '€' => 128,  // Euro
        '’' => 146,  // quoteright
        '“' => 147,  // quotedblleft
        '”' => 148,  // quotedblright
        '–' => 150,  // endash
        '—' => 151,  // emdash
        '×' => 215,  // multiply
        '·' => 183,  // periodcentered
        _ => ch <= 255 ? ch : '?',
    };

    /// <summary>The whole document, ready to write to a file or <c>HttpResponse</c>.</summary>
    public byte[] Build()
    {
        var pageCount = _pages.Count;

        // Object layout: 1 = Catalog, 2 = Pages, 3-4 = fonts, then one object
        // per image, then a content / page dictionary pair per page.
        var objects = new List<string>();
        objects.Add("<< /Type /Catalog /Pages 2 0 R >>");

        var firstImageObject = 5;
        var firstPageObject = firstImageObject + _images.Count;

        var kids = new StringBuilder();
        // Page i's dictionary is object firstPageObject + 2i + 1, right after its content stream.
        // With two images the first page's content is object 7 and its dictionary is object 8.
        for (var i = 0; i < pageCount; i++) kids.Append($"{firstPageObject + i * 2 + 1} 0 R ");
        objects.Add($"<< /Type /Pages /Kids [ {kids.ToString().Trim()} ] /Count {pageCount} /MediaBox [0 0 {F(_w)} {F(_h)}] >>");

        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");

        // Image streams are binary; Latin-1 maps each byte to one character,
        // so they travel through the same text buffer unchanged.
        foreach (var img in _images)
        {
            var raw = Encoding.Latin1.GetString(img.DeflatedRgb); // 1:1 byte mapping
            objects.Add(
                $"<< /Type /XObject /Subtype /Image /Width {img.Width} /Height {img.Height} " +
                $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /Length {img.DeflatedRgb.Length} >>\n" +
                $"stream\n{raw}\nendstream");
        }

        // Images are reachable from every page, so they sit in the page
        // resources along with both fonts rather than on each page alone.
        var xobjects = new StringBuilder();
        for (var i = 0; i < _images.Count; i++) xobjects.Append($"/Im{i} {firstImageObject + i} 0 R ");
        var fontResources = "<< /Font << /F1 3 0 R /F2 4 0 R >> ";
        var resources = _images.Count == 0
            ? "<< /Font << /F1 3 0 R /F2 4 0 R >> >>"
            : fontResources + "/XObject << " + xobjects.ToString().Trim() + " >> >>";

        for (var i = 0; i < pageCount; i++)
        {
            var content = _pages[i].ToString();
            // After Escape the content is ASCII, so its Latin-1 byte count is the stream length in
            // bytes. That count includes the newline that ends the last operator.
            var length = Encoding.Latin1.GetByteCount(content);
            objects.Add($"<< /Length {length} >>\nstream\n{content}endstream");

            var contentId = firstPageObject + i * 2;
            objects.Add(
                $"<< /Type /Page /Parent 2 0 R /Resources {resources} " +
                $"/Contents {contentId} 0 R >>");
        }

        // Serialise, remembering each object's byte offset for the cross-reference table.
        var sb = new StringBuilder();
        sb.Append("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            // The offset is taken before the object header is appended, so it points at "N 0 obj".
            // Counting Latin-1 bytes rather than chars keeps it right across the binary image
            // streams.
            offsets.Add(Encoding.Latin1.GetByteCount(sb.ToString()));
            sb.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        var xrefOffset = Encoding.Latin1.GetByteCount(sb.ToString());
        sb.Append("xref\n");
        // Object 0 is the head of the free list, so the count and /Size are one more than the
        // objects written.
        sb.Append($"0 {objects.Count + 1}\n");
        sb.Append("0000000000 65535 f \n");
        // Each entry is exactly 20 bytes: a ten-digit offset, a space, a five-digit generation, a
        // space, the type, a space and a newline. The free entry above has the same width.
        foreach (var off in offsets) sb.Append(off.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
        sb.Append("trailer\n");
        sb.Append($"<< /Size {objects.Count + 1} /Root 1 0 R >>\n");
        sb.Append($"startxref\n{xrefOffset}\n%%EOF");

        // The content streams are pure ASCII; Latin-1 is a lossless carrier
        // for them and for the raw bytes of each image stream.
        return Encoding.Latin1.GetBytes(sb.ToString());
    }
}

/// <summary>A decoded PNG, re-encoded as an 8-bit RGB Flate stream.</summary>
public sealed class PdfImage
{
    public int Width { get; }
    public int Height { get; }
    public byte[] DeflatedRgb { get; }

    private PdfImage(int w, int h, byte[] deflated)
    {
        Width = w;
        Height = h;
        DeflatedRgb = deflated;
    }

    /// <summary>
    /// Decodes a PNG. Returns <c>null</c> if the bytes are not a PNG this
    /// class can embed.
    ///
    /// Only 8-bit non-interlaced RGB and RGBA are supported. Grayscale,
    /// palettes and other depths are rejected rather than decoded, so an
    /// unusual image never produces a wrong picture.
    /// </summary>
    public static PdfImage? TryDecodePng(byte[] png)
    {
        if (png is null || png.Length < 8) return null;
        ReadOnlySpan<byte> magic = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
        if (!png.AsSpan(0, 8).SequenceEqual(magic)) return null;

        try
        {
            var pos = 8;
            int w = 0, h = 0, depth = 0, colorType = -1, interlace = 0;
            using var data = new MemoryStream();

            while (pos + 8 <= png.Length)
            {
                var len = ReadBE(png, pos);
                pos += 4;
                var type = Encoding.ASCII.GetString(png, pos, 4);
                pos += 4;
                // Each chunk is length, type, payload and a four-byte CRC. The CRC is skipped
                // unread.
                if (pos + len > png.Length) return null;

                if (type == "IHDR")
                {
                    w = ReadBE(png, pos);
                    h = ReadBE(png, pos + 4);
                    depth = png[pos + 8];
                    colorType = png[pos + 9];
                    // IHDR payload offsets are width 0, height 4, depth 8, colour type 9 and
                    // interlace 12.
                    interlace = png[pos + 12];
                }
                else if (type == "IDAT")
                {
                    // IDAT payloads form one zlib stream split across chunks, so they are joined
                    // before inflating.
                    data.Write(png, pos, len);
                }
                else if (type == "IEND")
                {
                    break;
                }

                pos += len + 4; // payload + CRC
            }

            if (w <= 0 || h <= 0 || depth != 8 || interlace != 0) return null;
            // Only colour types 2 (RGB) and 6 (RGBA) get past this.
            var channels = colorType switch { 2 => 3, 6 => 4, _ => 0 };
            if (channels == 0) return null;

            var rowBytes = (long)w * channels + 1;
            var expected = rowBytes * h;
            // Both sizes are checked as long before the int casts below and before the RGB buffer
            // is allocated. A 100×50 RGBA image needs 50 rows of 401 bytes, 20050 in all.
            if (expected > Array.MaxLength || (long)w * h * 3 > Array.MaxLength) return null;
            var stride = (int)(rowBytes - 1);
            var expectedLength = (int)expected;

            // PNG data is zlib-wrapped: ZLibStream, not DeflateStream (which
            // raw-inflates and throws InvalidData on the two-byte header).
            // Inflation stops once the rows the header declares are complete.
            data.Position = 0;
            byte[] raw;
            using (var zlib = new ZLibStream(data, CompressionMode.Decompress))
            using (var inflated = new MemoryStream())
            {
                var buffer = new byte[81920];
                int read;
                // Reading stops at the declared size, so extra compressed data cannot grow the
                // buffer past expectedLength.
                while (inflated.Length < expectedLength &&
                       (read = zlib.Read(buffer, 0, (int)Math.Min(buffer.Length, expectedLength - inflated.Length))) > 0)
                {
                    inflated.Write(buffer, 0, read);
                }
                raw = inflated.ToArray();
            }
            // Truncated image data is rejected rather than drawn as a partial picture.
            if (raw.Length < expectedLength) return null;

            // Reverse the five per-row filters. Only the previous row is
            // needed, so the image's own size is the only cost.
            var rgb = new byte[w * h * 3];
            // prev starts zeroed, which is what the Up, Average and Paeth filters expect above the
            // first row.
            var prev = new byte[stride];
            var cur = new byte[stride];
            var p = 0;
            for (var row = 0; row < h; row++)
            {
                var filter = raw[p++];
                // This fully overwrites cur, so the buffer reused after the swap carries nothing
                // over.
                Array.Copy(raw, p, cur, 0, stride);
                p += stride;
                Unfilter(filter, cur, prev, channels, stride);

                for (var x = 0; x < w; x++)
                {
                    var i = x * channels;
                    var r = cur[i];
                    var gch = cur[i + 1];
                    var b = cur[i + 2];
                    if (channels == 4)
                    {
                        // Composite on white: RGB carries no alpha channel.
                        var a = cur[i + 3];
                        // Integer division truncates. Red 0 at alpha 128 gives (0 + 255·127) / 255
                        // = 127, alpha 255 keeps the colour, and alpha 0 gives white.
                        r = (byte)((r * a + 255 * (255 - a)) / 255);
                        gch = (byte)((gch * a + 255 * (255 - a)) / 255);
                        b = (byte)((b * a + 255 * (255 - a)) / 255);
                    }
                    var o = (row * w + x) * 3;
                    rgb[o] = r;
                    rgb[o + 1] = gch;
                    rgb[o + 2] = b;
                }

                (prev, cur) = (cur, prev);
            }

            using var flate = new MemoryStream();
            using (var z = new ZLibStream(flate, CompressionLevel.Optimal, leaveOpen: true))
            {
                z.Write(rgb, 0, rgb.Length);
            }

            return new PdfImage(w, h, flate.ToArray());
        }
        catch
        {
            // A malformed IDAT or a wrong zlib header must degrade to "no
            // image", never to a failed export.
            return null;
        }
    }

    private static int ReadBE(byte[] b, int i) =>
        (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];

    private static void Unfilter(int filter, byte[] cur, byte[] prev, int bpp, int stride)
    {
        switch (filter)
        {
            case 0: break;
            case 1:
                // Bytes per pixel equals channels because depth is fixed at 8. The first pixel has
                // no left neighbour and stays unchanged.
                for (var i = bpp; i < stride; i++) cur[i] = (byte)(cur[i] + cur[i - bpp]);
                break;
            case 2:
                for (var i = 0; i < stride; i++) cur[i] = (byte)(cur[i] + prev[i]);
                break;
            case 3:
                for (var i = 0; i < stride; i++)
                {
                    var left = i < bpp ? 0 : cur[i - bpp];
                    // The sum is an int before halving, so left + up (up to 510) does not wrap.
                    cur[i] = (byte)(cur[i] + ((left + prev[i]) >> 1));
                }
                break;
            case 4:
                for (var i = 0; i < stride; i++)
                {
                    var left = i < bpp ? 0 : cur[i - bpp];
                    var up = prev[i];
                    var upLeft = i < bpp ? 0 : prev[i - bpp];
                    var p = left + up - upLeft;
                    var pa = Math.Abs(p - left);
                    var pb = Math.Abs(p - up);
                    var pc = Math.Abs(p - upLeft);
                    // Ties go to left, then up, then upper-left. A different order would yield
                    // different pixels.
                    var pr = pa <= pb && pa <= pc ? left : pb <= pc ? up : upLeft;
                    cur[i] = (byte)(cur[i] + pr);
                }
                break;
        }
    }
}
