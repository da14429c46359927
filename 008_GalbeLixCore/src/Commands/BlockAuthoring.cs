using System;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Tiện dùng chung cho các lệnh phác thảo khối: BATTDEF (khai báo thuộc tính) và BACTIONPARAM
/// (gắn tham số hành động). Từ khoá được nhận theo tên ngắn, tên đầy đủ, hoặc một tiền tố của tên đầy
/// đủ; tiền tố trùng hơn một lựa chọn thì không nhận.
/// </summary>
internal static class BlockAuthoring
{
    public static string Chuan(string? s)
    {
        var a = (s ?? "").Trim();
        // A single leading underscore is removed, so "_name" and "name" match alike.
        if (a.StartsWith('_'))
        {
            a = a[1..];
        }
        return a.ToUpperInvariant();
    }

    /// <summary>
    /// Trùng đúng một ứng viên — dùng để nhận cả tên đầy đủ lẫn dạng viết tắt.
    /// Chuỗi trống, hoặc tiền tố ứng với nhiều lựa chọn, trả về <see langword="null"/>.
    /// </summary>
    public static string? Khop(string? chu, params (string Du, string Day)[] ds)
    {
        var s = Chuan(chu);
        if (s.Length == 0)
        {
            return null;
        }

        // Exact short or full names win before any prefix check, so a full name that is also a
        // prefix of another option still matches.
        foreach (var (du, day) in ds)
        {
            if (s == du || s == day)
            {
                return day;
            }
        }

        string? trungMo = null;
        foreach (var (_, day) in ds)
        {
            // Prefixes are tried only against the full names; a second hit makes the input
            // ambiguous and returns null.
            if (day.StartsWith(s, StringComparison.Ordinal))
            {
                if (trungMo != null)
                {
                    return null;    // mơ hồ — để người dùng gõ hẳn tên
                }
                trungMo = day;
            }
        }
        return trungMo;
    }

    /// <summary>
    /// Phiên soạn khối đang bật và trỏ đúng vào <paramref name="def"/>: mỗi lần BEDIT chạy lại là
    /// một <see cref="PhienSoanKhoi"/> mới, nên tham chiếu tạm thì giữ bởi tên khối chưa chắc còn là khối đang soạn.
    /// </summary>
    public static bool PhienConSong(CommandContext ctx, BlockDefinition def, PhienSoanKhoi? phien)
    {
        var doc = ctx.Document;
        // The session reference must be the same object, not merely an equal one, because each
        // BEDIT run creates a new session.
        if (!doc.BlockEditActive || !ReferenceEquals(doc.PhienSoanKhoi, phien))
        {
            return false;
        }
        // The block currently being edited must still be this very definition; if the name now
        // maps to another definition, the check fails.
        return doc.BlockEditTargetName is { } ten && doc.Blocks.TryGetValue(ten, out var d)
            && ReferenceEquals(d, def);
    }

    public static BlockDefinition? KhoiDangSoan(CommandContext ctx, string tenLenh)
    {
        if (!ctx.Document.BlockEditActive)
        {
            ctx.Msg($"{tenLenh}: chỉ dùng được trong phiên BEDIT — mở khối bằng BEDIT trước.");
            return null;
        }
        if (ctx.Document.BlockEditTargetName is not { } ten || !ctx.Document.Blocks.TryGetValue(ten, out var def))
        {
            ctx.Msg($"{tenLenh}: chỉ dùng được trong phiên BEDIT — mở khối bằng BEDIT trước.");
            return null;
        }
        return def;
    }

    /// <summary>
    /// Đọc một số không âm, hữu hạn.
    /// </summary>
    public static bool DocSoKhongAm(string? s, out double v) =>
        KhoiDongKho.DocSo(s, out v) && double.IsFinite(v) && v >= 0;

    /// <summary>Khoảng cách từ <paramref name="p"/> tới đoạn ab.</summary>
    public static double CachDoan(Vec2 p, Vec2 a, Vec2 b)
    {
        var d = b - a;
        double len2 = d.X * d.X + d.Y * d.Y;
        if (len2 < 1e-18)
        {
            return Vec2.Distance(p, a);   // đoạn suy biến thành một điểm
        }
        // The projection parameter is clamped to [0, 1] so points beyond an end measure to that
        // endpoint.
        double k = Math.Clamp(((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / len2, 0.0, 1.0);
        return Vec2.Distance(p, new Vec2(a.X + d.X * k, a.Y + d.Y * k));
    }
}
