using System.IO.Compression;
using System.Text;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Programmatically generates a tiny grayscale panoramic radiograph (an "OPG"-style silhouette:
/// bright film scanned over a dark background, with arcs for the upper/lower jaw). Returned as a
/// valid PNG byte[] so the patient-file thumbnail and a stored demo file both render as a real
/// image without committing a binary asset. No external deps — plain DEFLATE via System.IO.Compression.ZLibStream.
/// </summary>
public static class DemoImageFactory
{
    /// <summary>
    /// The defaults give a 180×140 image; every pixel depends only on the w and h passed in.
    /// </summary>
    public static byte[] Radiograph(int w = 180, int h = 140)
    {
        // Grayscale "film" image: use a scanlined PNG: each row: filter byte (0) + width gray bytes.
        var px = new byte[w * h];
        // Both jaw shapes are centred at x = w/2; the arc centre sits at 42% of the height, 58.8
        // px for h = 140.
        double cx = w / 2.0, my = h * 0.42; // arch center + mandible curve bias
        // For the defaults, the ellipse semi-axes are 46.8 px across and 42 px down.
        double rx = w * 0.26, ry = h * 0.30; // ellipse (maxilla) semi-axes
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // vignette: darker toward edges, like a scanned film
                double vig = 1.0 - (Math.Abs(x - w / 2.0) / w + Math.Abs(y - h / 2.0) / h);
                // Background brightness runs from 18 at the corners up to 52 at the centre.
                double v = 18 + 34 * Math.Max(0, vig);
                // bright maxillary arc (upper jaw): ellipse band, brightest center
                double ex = (x - cx) / rx, ey = (y - my) / ry;
                double d = ex * ex + ey * ey;
                // Inside the ellipse, brightness rises from 150 at the rim to 240 at the centre.
                if (d < 1.0) v = 150 + 90 * (1 - d);
                // mandible (lower jaw): curve below the arc
                double mx = (x - cx) / (w * 0.10);
                // The lower-jaw band narrows as y grows and is drawn over the ellipse where the
                // two overlap.
                if (y > my && y < h * 0.90 && Math.Abs(mx) < 1 - (y - my) / (h * 0.90))
                    v = 120 + 40 * (1 - Math.Abs(mx));
                // a darker mid vertical strip (spine/noise)
                if (Math.Abs(x - cx) < w * 0.03 && y > my * 0.7 && y < h * 0.80) v *= 0.45;
                // Clamping keeps the byte cast from wrapping values outside 0–255.
                px[y * w + x] = (byte)Math.Clamp(v, 0, 255);
            }
        }
        return EncodeGray(px, w, h);
    }

    /// <summary>
    /// gray must hold exactly w*h bytes in row order.
    /// </summary>
    private static byte[] EncodeGray(byte[] gray, int w, int h)
    {
        // Filter bytes: 0 for each row, then 8-bit gray per pixel.
        var raw = new byte[h * (w + 1)];
        for (int y = 0; y < h; y++)
        {
            // Each row starts with PNG filter type 0 (None), so the compressed data is just the
            // raw rows.
            raw[y * (w + 1)] = 0;
            Array.Copy(gray, y * w, raw, y * (w + 1) + 1, w);
        }
        using var ms = new MemoryStream();
        // The zlib stream is disposed before the bytes are read so its final block and checksum
        // get flushed; leaveOpen keeps ms readable.
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true)) z.Write(raw, 0, raw.Length);
        var idat = ms.ToArray();
        using var outp = new MemoryStream();
        // This is the fixed 8-byte PNG signature, which every PNG must begin with.
        outp.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, 0, 8);
        var hdr = new byte[13];
        // PNG stores width and height big-endian.
        WriteBe(hdr, 0, (uint)w); WriteBe(hdr, 4, (uint)h);
        hdr[8] = 8; hdr[9] = 0; hdr[10] = 0; hdr[11] = 0; hdr[12] = 0; // 8-bit gray, deflate, adaptive filtering, no interlace
        // Chunks must appear in the order IHDR, IDAT, IEND for a valid PNG.
        WriteChunk(outp, "IHDR", hdr);
        WriteChunk(outp, "IDAT", idat);
        WriteChunk(outp, "IEND", Array.Empty<byte>());
        return outp.ToArray();
    }

    private static void WriteBe(byte[] b, int off, uint v)
    {
        b[off] = (byte)(v >> 24); b[off + 1] = (byte)(v >> 16); b[off + 2] = (byte)(v >> 8); b[off + 3] = (byte)v;
    }

    private static void WriteChunk(Stream s, string type, byte[] data)
    {
        var len = new byte[4];
        WriteBe(len, 0, (uint)data.Length);
        s.Write(len, 0, 4);
        var t = Encoding.ASCII.GetBytes(type);
        s.Write(t, 0, 4);
        s.Write(data, 0, data.Length);
        // The chunk CRC covers the type bytes and the data but not the length.
        uint crc = Crc32(t, data);
        var c = new byte[4];
        WriteBe(c, 0, crc);
        s.Write(c, 0, 4);
    }

    private static readonly uint[] CrcTable = BuildCrcTable();

    private static uint[] BuildCrcTable()
    {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            // This is the standard reflected CRC-32 polynomial that PNG uses.
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[n] = c;
        }
        return t;
    }

    private static uint Crc32(byte[] type, byte[] data)
    {
        // Starting at all ones and inverting at the end follows the PNG CRC definition.
        uint c = 0xFFFFFFFFu;
        foreach (var b in type) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        foreach (var b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFFu;
    }
}
