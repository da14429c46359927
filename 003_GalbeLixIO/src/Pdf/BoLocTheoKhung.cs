using System;
using System.Collections.Generic;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.IO.Pdf;

/// <summary>Lọc thực thể theo khung in: chỉ giữ thực thể có hộp bao chạm khung đã nới
/// theo <see cref="HeSoNoi"/>; hộp bao của mỗi thực thể được nhớ lại theo Id.</summary>
public sealed class BoLocTheoKhung
{
    /// <summary>Tỉ lệ nới khung, tính theo cạnh lớn hơn của khung.</summary>
    public const double HeSoNoi = 0.05;

    private readonly ProjectDocument _doc;
    /// <summary>
    /// Null results are cached too, so entities with no bounding box are checked only once. The
    /// cache assumes entities do not change while it lives.
    /// </summary>
    private readonly Dictionary<Guid, PlotRect?> _hopBao = new();

    public BoLocTheoKhung(ProjectDocument doc)
    {
        _doc = doc;
    }

    /// <summary>Có vẽ thực thể <paramref name="e"/> vào khung <paramref name="k"/> hay không.</summary>
    public bool Cham(Entity e, KhungIn k)
    {
        if (!_hopBao.TryGetValue(e.Id, out var hop))
        {
            hop = HopBao(e);
            _hopBao[e.Id] = hop;
        }

        if (hop is not { } b)
        {
            // An entity with no known bounding box is always drawn.
            return true;
        }

        var v = k.HopBao;
        // The margin is 5% of the frame's longer side; a 4000×3000 frame is widened by 200 on each
        // side.
        var noi = HeSoNoi * System.Math.Max(k.Rong, k.Cao);
        // The overlap test is inclusive, so a box that only touches the widened frame counts.
        return b.Max.X >= v.Min.X - noi && b.Min.X <= v.Max.X + noi
            && b.Max.Y >= v.Min.Y - noi && b.Min.Y <= v.Max.Y + noi;
    }

    /// <summary>Hộp bao của thực thể; null khi không xác định được (thực thể vô hạn hay
    /// không có hình) — khi đó thực thể luôn được giữ.</summary>
    private PlotRect? HopBao(Entity e)
    {
        if (e.IsUnbounded)
        {
            return null;
        }

        // Block references are bounded by the points from DiemKhungNhin.Cua rather than by
        // TryGetBounds.
        if (e is CadBlockReference)
        {
            // rong and cao collect the minimum X and Y, and phai and tren collect the maximum.
            var rong = double.MaxValue;
            var cao = double.MaxValue;
            var phai = double.MinValue;
            var tren = double.MinValue;
            var co = false;
            foreach (var p in DiemKhungNhin.Cua(_doc, e))
            {
                co = true;
                rong = System.Math.Min(rong, p.X);
                cao = System.Math.Min(cao, p.Y);
                phai = System.Math.Max(phai, p.X);
                tren = System.Math.Max(tren, p.Y);
            }

            // A block with no points gives null and is therefore always drawn.
            return co ? new PlotRect(new Vec2(rong, cao), new Vec2(phai, tren)) : null;
        }

        if (!e.TryGetBounds(out var a0, out var a1))
        {
            return null;
        }

        return new PlotRect(a0, a1);
    }
}
