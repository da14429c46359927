using System;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Document;

/// <summary>
/// Vùng in (F90 LS2.1). Thuần, không I/O.
/// </summary>
public static class PlotAreaGeometry
{
    /// <summary>
    /// Khung bao của toàn bộ hình học không gian mô hình; rỗng thì trả khung suy biến tại gốc.
    /// </summary>
    public static PlotRect Extents(ProjectDocument doc)
    {
        // The bounds start inverted so the first point sets both min and max. The any flag keeps
        // these sentinels from ever being returned.
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        bool any = false;
        foreach (Vec2 point in DiemKhungNhin.CuaTap(doc, doc.ModelEntities))
        {
            any = true;
            if (point.X < minX) minX = point.X;
            if (point.X > maxX) maxX = point.X;
            if (point.Y < minY) minY = point.Y;
            if (point.Y > maxY) maxY = point.Y;
        }

        // With no points, return a zero-size box at the origin. The inverted sentinels would give
        // a negative width and height.
        return any
            ? new PlotRect(new Vec2(minX, minY), new Vec2(maxX, maxY))
            : new PlotRect(Vec2.Zero, Vec2.Zero);
    }

    /// <summary>
    /// Vùng được yêu cầu, tách hẳn vùng được in (F98 LS2.31.3). <c>Display</c> đọc
    /// <see cref="ProjectDocument.PlotViewRect"/>, <c>Window</c>/<c>Limits</c> đọc khung đã lưu; thiếu
    /// khung dùng được thì rớt về <c>Extents</c> KÈM ghi rõ lý do.
    /// </summary>
    public static PlotAreaResolution Resolve(ProjectDocument doc)
    {
        // Only the normalized name is matched. Anything other than Display, Window or Limits,
        // including Extents itself, resolves to extents with no fallback reason.
        string requested = PreviewCommand.NormalizePlotArea(doc.PlotArea);
        return requested switch
        {
            "Display" => Stored(doc, doc.PlotViewRect, requested,
                "khung nhìn chưa gửi vùng đang hiển thị (xuất ngoài giao diện)"),
            "Window" => Stored(doc, doc.PlotWindow, requested,
                "chưa chỉ cửa sổ plot — chạy PLOTAREA W rồi chỉ hai góc"),
            "Limits" => Stored(doc, doc.PlotLimits, requested,
                "bản vẽ chưa đặt giới hạn — chạy LIMITS rồi chỉ hai góc"),
            _ => new PlotAreaResolution(Extents(doc), requested, "Extents", null),
        };
    }

    /// <summary>
    /// Có ÍT NHẤT một đối tượng mô hình có khung bao giao với khung in hay không.
    /// </summary>
    public static bool CoNetTrong(ProjectDocument doc, PlotRect khung)
    {
        foreach (Entity entity in doc.ModelEntities)
        {
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            bool any = false;
            // Bounds are taken per entity, so an entity that yields no points never counts as
            // inside.
            foreach (Vec2 point in DiemKhungNhin.CuaTap(doc, new[] { entity }))
            {
                any = true;
                if (point.X < minX) minX = point.X;
                if (point.X > maxX) maxX = point.X;
                if (point.Y < minY) minY = point.Y;
                if (point.Y > maxY) maxY = point.Y;
            }

            // Edges are inclusive, so touching counts as overlap: an entity with maxX 5 meets a
            // frame whose Min.X is 5.
            if (any && maxX >= khung.Min.X && minX <= khung.Max.X && maxY >= khung.Min.Y && minY <= khung.Max.Y)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Chỉ vùng Extents được chừa lề; vùng do người dùng chỉ định (Display/Window/Limits) được chiếu
    /// y nguyên.
    /// </summary>
    public static bool AllowsMargin(string appliedArea)
    {
        return string.Equals(appliedArea, "Extents", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Khung lưu dùng được thì chiếu y nguyên; không thì rớt về Extents kèm lý do.
    /// </summary>
    private static PlotAreaResolution Stored(ProjectDocument doc, PlotRect? stored, string requested,
        string fallbackReason)
    {
        // On fallback the applied area becomes "Extents", so AllowsMargin then gives margins to
        // the fallback too. The reason is set only on fallback.
        return stored is { } rect && rect.IsUsable
            ? new PlotAreaResolution(rect, requested, requested, null)
            : new PlotAreaResolution(Extents(doc), requested, "Extents", fallbackReason);
    }
}
