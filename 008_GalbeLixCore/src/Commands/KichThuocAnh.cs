/*
 * Reads pixel width and height from the header bytes of a PNG, GIF, BMP or JPEG file without
 * decoding the image. The path overload reads at most the first 1 << 20 bytes (1 MiB) and passes
 * them to the span overload. The span overload identifies the format from the leading bytes, then
 * reads fixed header fields or, for JPEG, walks the marker segments. Both overloads return true
 * only when width and height are both positive. I/O and access errors give false with zeros.
 */
using System.Buffers.Binary;

namespace GalbeLix.Core.Commands;

/// <summary>Đọc cỡ ảnh (pixel) từ đầu tệp PNG, GIF, BMP hoặc JPEG — không giải mã ảnh.</summary>
public static class KichThuocAnh
{
    public static bool TryDoc(string path, out int rong, out int cao)
    {
        rong = cao = 0;
        try
        {
            using var f = File.OpenRead(path);
            var d = new byte[Math.Min(f.Length, 1 << 20)];
            int n = f.Read(d, 0, d.Length);
            return TryDoc(d.AsSpan(0, n), out rong, out cao);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static bool TryDoc(ReadOnlySpan<byte> d, out int rong, out int cao)
    {
        rong = cao = 0;
        if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
        {
            rong = BinaryPrimitives.ReadInt32BigEndian(d[16..]);
            cao = BinaryPrimitives.ReadInt32BigEndian(d[20..]);
        }
        else if (d.Length >= 10 && d[0] == 'G' && d[1] == 'I' && d[2] == 'F')
        {
            rong = BinaryPrimitives.ReadUInt16LittleEndian(d[6..]);
            cao = BinaryPrimitives.ReadUInt16LittleEndian(d[8..]);
        }
        else if (d.Length >= 26 && d[0] == 'B' && d[1] == 'M')
        {
            rong = BinaryPrimitives.ReadInt32LittleEndian(d[18..]);
            // Height is taken as an absolute value because BMP stores a negative height for
            // top-down images.
            cao = Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(d[22..]));
        }
        else if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
        {
            int i = 2;
            // This bound keeps i + 8 inside the span, and i + 8 is the last byte read for a size
            // marker.
            while (i + 9 < d.Length)
            {
                if (d[i] != 0xFF) { i++; continue; }
                byte m = d[i + 1];
                int len = BinaryPrimitives.ReadUInt16BigEndian(d[(i + 2)..]);
                // SOF0..SOF15 trừ DHT (C4), JPG (C8), DAC (CC) mang cỡ ảnh.
                if (m is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                {
                    // The JPEG frame header stores height before width.
                    cao = BinaryPrimitives.ReadUInt16BigEndian(d[(i + 5)..]);
                    rong = BinaryPrimitives.ReadUInt16BigEndian(d[(i + 7)..]);
                    break;
                }
                // Skips the two marker bytes plus the segment, whose length field counts itself.
                i += 2 + len;
            }
        }
        return rong > 0 && cao > 0;
    }
}
