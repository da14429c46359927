using System;
using System.Security.Cryptography;

namespace GalbeLix.IO.Ifc;

/// <summary>
/// GlobalId IFC: GUID 128 bit nén thành 22 ký tự theo bảng chữ cái base-64 của IFC.
/// </summary>
public static class IfcGuid
{
    /// <summary>
    /// A character's index here is its 6-bit digit value, so reordering this string changes every
    /// GlobalId and breaks Expand of existing ones.
    /// </summary>
    private const string Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

    /// <summary>Nén GUID .NET (mixed-endian) thành GlobalId 22 ký tự.</summary>
    public static string Compress(Guid guid)
    {
        byte[] b = guid.ToByteArray();
        // ToByteArray stores Data1 little-endian, so bytes 78 56 34 12 give d1 = 0x12345678, the
        // value shown in the text form.
        uint d1 = (uint)b[3] << 24 | (uint)b[2] << 16 | (uint)b[1] << 8 | b[0];
        uint d2 = (uint)b[5] << 8 | b[4];
        uint d3 = (uint)b[7] << 8 | b[6];
        var tail = new uint[8];
        for (int i = 0; i < 8; i++) tail[i] = b[8 + i];

        // Ô 8 bit rồi 5 ô 24 bit — ô đầu 2 ký tự = 8 bit cao của d1.
        var ones = new[]
        {
            d1 / 16777216u, d1 % 16777216u,
            d2 * 256u + d3 / 256u,
            d3 % 256u * 65536u + tail[0] * 256u + tail[1],
            tail[2] * 65536u + tail[3] * 256u + tail[4],
            tail[5] * 65536u + tail[6] * 256u + tail[7],
        };

        // Two characters for the 8-bit group plus 5 x 4 characters for the 24-bit groups gives 22.
        var sb = new System.Text.StringBuilder(22);
        for (int i = 0; i < 6; i++)
            AppendBase64(sb, ones[i], i == 0 ? 2 : 4);
        return sb.ToString();
    }

    private static void AppendBase64(System.Text.StringBuilder sb, uint value, int len)
    {
        var buf = new char[len];
        uint v = value;
        for (int i = 0; i < len; i++)
        {
            // Fills from the right, so the first character is the most significant digit.
            buf[len - 1 - i] = Chars[(int)(v % 64u)];
            v /= 64u;
        }
        if (v != 0)
            throw new InvalidOperationException($"GlobalId: số tràn ra ngoài ô {len} ký tự.");
        sb.Append(buf);
    }

    /// <summary>Giải nén GlobalId 22 ký tự về Guid.</summary>
    public static Guid Expand(string globalId)
    {
        if (globalId is null || globalId.Length != 22)
            throw new ArgumentException("GlobalId phải dài đúng 22 ký tự.", nameof(globalId));

        var ones = new uint[6];
        int pos = 0;
        for (int i = 0; i < 6; i++)
        {
            int len = i == 0 ? 2 : 4;
            uint v = 0;
            for (int k = 0; k < len; k++)
            {
                // A character outside the alphabet gives -1. Case matters, so 'a' and 'A' are
                // different digits.
                int idx = Chars.IndexOf(globalId[pos++]);
                if (idx < 0)
                    throw new ArgumentException("GlobalId có ký tự ngoài bảng chữ cái IFC.", nameof(globalId));
                v = v * 64u + (uint)idx;
            }
            ones[i] = v;
        }

        uint e1 = ones[0] * 16777216u + ones[1];
        ushort e2 = (ushort)(ones[2] / 256u);
        ushort e3 = (ushort)(ones[2] % 256u * 256u + ones[3] / 65536u);
        var e4 = new byte[8];
        e4[0] = (byte)(ones[3] % 65536u / 256u);
        e4[1] = (byte)(ones[3] % 256u);
        e4[2] = (byte)(ones[4] / 65536u);
        e4[3] = (byte)(ones[4] % 65536u / 256u);
        e4[4] = (byte)(ones[4] % 256u);
        e4[5] = (byte)(ones[5] / 65536u);
        e4[6] = (byte)(ones[5] % 65536u / 256u);
        e4[7] = (byte)(ones[5] % 256u);
        // The field constructor undoes the byte-order mapping in Compress, so Expand(Compress(g))
        // equals g.
        return new Guid((int)e1, (short)e2, (short)e3, e4[0], e4[1], e4[2], e4[3],
            e4[4], e4[5], e4[6], e4[7]);
    }

    /// <summary>
    /// GUID tất định từ GUID nguồn và vai trò: MD5 của 16 byte GUID nối với UTF-8 của role.
    /// </summary>
    public static Guid Derive(Guid source, string role)
    {
        byte[] roleBytes = System.Text.Encoding.UTF8.GetBytes(role);
        byte[] data = new byte[16 + roleBytes.Length];
        source.ToByteArray().CopyTo(data, 0);
        roleBytes.CopyTo(data, 16);
        // MD5 yields exactly 16 bytes, used as they are, so the same source and role always give
        // the same Guid.
        return new Guid(MD5.HashData(data));
    }

    /// <summary>GUID tất định từ chuỗi: MD5 của UTF-8 của seed.</summary>
    public static Guid FromString(string seed)
    {
        // A null seed throws in GetBytes.
        byte[] data = System.Text.Encoding.UTF8.GetBytes(seed);
        return new Guid(MD5.HashData(data));
    }
}
