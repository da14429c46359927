/*
 * Maps between model and paper coordinates for one paper viewport, using paper = viewport centre +
 * (model − ViewCenter) × Scale, with PaperToModel as the inverse. Fit chooses a camera that frames
 * a set of model points, and Resolve uses it to fill in whichever of ViewCenter or Scale is unset,
 * where a Scale of zero or less counts as unset. WithResolvedCamera, ZoomAt and Pan return changed
 * copies through `with` and never change the viewport passed in. The text helpers read and write
 * VPORTS scale and lock values.
 */
using System.Globalization;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Document;

/// <summary>
/// Pan/zoom cells live inside their own viewport's MSPACE state.
///
/// A paper rectangle is a window into model space. Changing its camera must
/// not touch the paper artwork or any other paper viewport.
/// </summary>
public static class PaperViewportCamera
{
    /// <summary>
    /// Fraction of the viewport left empty around fitted content, so 94% of the width or height is
    /// used.
    /// </summary>
    public const double FitMargin = 0.06;
    public const double MinScale = 1e-9;

    /// <summary>Fit a model point set into one paper viewport.</summary>
    public static (Vec2 Center, double Scale) Fit(
        PaperViewportStub vp,
        IEnumerable<Vec2> modelPoints)
    {
        var pts = modelPoints.ToList();
        // A floor of 1 keeps zero-size viewports or point sets from giving a zero or infinite
        // ratio.
        double vw = Math.Max(vp.Max.X - vp.Min.X, 1);
        double vh = Math.Max(vp.Max.Y - vp.Min.Y, 1);

        if (pts.Count == 0)
        {
            return (Vec2.Zero, 1.0);
        }

        double mnx = pts.Min(p => p.X), mxx = pts.Max(p => p.X);
        double mny = pts.Min(p => p.Y), mxy = pts.Max(p => p.Y);
        double mw = Math.Max(mxx - mnx, 1), mh = Math.Max(mxy - mny, 1);
        // The tighter axis wins: a 100×50 viewport and a 200×100 point span give min(94/200,
        // 47/100) = 0.47.
        double scale = Math.Min(
            vw * (1 - FitMargin) / mw,
            vh * (1 - FitMargin) / mh);
        return (new Vec2((mnx + mxx) * 0.5, (mny + mxy) * 0.5),
                Math.Max(scale, MinScale));
    }

    /// <summary>Resolve current camera, initializing from fit on first use.</summary>
    public static (Vec2 Center, double Scale) Resolve(
        PaperViewportStub vp,
        IEnumerable<Vec2> modelPoints)
    {
        // A fully stored camera is returned as-is, and Fit runs only when a part is missing.
        if (vp.Scale > 0 && vp.ViewCenter is { } c)
        {
            return (c, vp.Scale);
        }

        var fit = Fit(vp, modelPoints);
        if (vp.Scale > 0)
        {
            return (fit.Center, vp.Scale);
        }

        if (vp.ViewCenter is { } existing)
        {
            return (existing, fit.Scale);
        }

        return fit;
    }

    /// <summary>Khung nhìn đã có camera riêng: có tâm nhìn hoặc tỉ lệ đã đặt.</summary>
    public static bool HasCustomCamera(PaperViewportStub vp) => vp.ViewCenter is not null || vp.Scale > 0;

    public static Vec2 ViewportCenter(PaperViewportStub vp)
        => new((vp.Min.X + vp.Max.X) * 0.5, (vp.Min.Y + vp.Max.Y) * 0.5);

    public static Vec2 ModelToPaper(
        PaperViewportStub vp,
        Vec2 model,
        Vec2 center,
        double scale)
    {
        var pc = ViewportCenter(vp);
        return new Vec2(
            pc.X + (model.X - center.X) * scale,
            pc.Y + (model.Y - center.Y) * scale);
    }

    public static Vec2 PaperToModel(
        PaperViewportStub vp,
        Vec2 paper,
        Vec2 center,
        double scale)
    {
        // A scale of zero or less is treated as 1 to avoid division by zero.
        double s = scale > 0 ? scale : 1.0;
        var pc = ViewportCenter(vp);
        return new Vec2(
            center.X + (paper.X - pc.X) / s,
            center.Y + (paper.Y - pc.Y) / s);
    }

    /// <summary>
    /// Normalize a viewport before enabling MSPACE: store concrete camera so
    /// tile count/size changes do not recompute its fit.
    /// </summary>
    public static PaperViewportStub WithResolvedCamera(
        PaperViewportStub vp,
        IEnumerable<Vec2> modelPoints)
    {
        var (center, scale) = Resolve(vp, modelPoints);
        return vp with
        {
            ViewCenter = center,
            Scale = scale,
        };
    }

    /// <summary>Zoom about a paper point — the paper location stays fixed.</summary>
    public static PaperViewportStub ZoomAt(
        PaperViewportStub vp,
        Vec2 paperFocus,
        double factor)
    {
        // Keeps the model point under paperFocus in place. With the paper centre at the origin,
        // centre (0,0), scale 1, focus (10,0) and factor 2, modelFocus is (10,0) and the new
        // centre X is 10 − 10/2 = 5, which maps back to (10−5)×2 = 10.
        var center = vp.ViewCenter ?? ViewportCenter(vp);
        double oldScale = vp.Scale > 0 ? vp.Scale : 1.0;
        double newScale = Math.Max(oldScale * factor, MinScale);
        var modelFocus = PaperToModel(vp, paperFocus, center, oldScale);
        return vp with
        {
            ViewCenter = new Vec2(
                modelFocus.X - (paperFocus.X - ViewportCenter(vp).X) / newScale,
                modelFocus.Y - (paperFocus.Y - ViewportCenter(vp).Y) / newScale),
            Scale = newScale,
        };
    }

    /// <summary>Shift paper artwork by paper-space delta (= move camera opposite).</summary>
    public static PaperViewportStub Pan(PaperViewportStub vp, Vec2 paperDelta)
    {
        // Paper movement is divided by scale, so at scale 0.5 a 10-unit drag moves the centre 20
        // model units the other way; an unset scale is stored as 1.
        double s = vp.Scale > 0 ? vp.Scale : 1.0;
        var center = vp.ViewCenter ?? Vec2.Zero;
        var modelDelta = new Vec2(paperDelta.X / s, paperDelta.Y / s);
        return vp with
        {
            ViewCenter = new Vec2(center.X - modelDelta.X, center.Y - modelDelta.Y),
            Scale = s,
        };
    }

    // --- Scale text parse/format (VPORTS -S) ---

    public static bool TryParseScale(string? input, out double scale)
    {
        scale = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var text = input.Trim();
        if (text.EndsWith("XP", StringComparison.OrdinalIgnoreCase))
            text = text[..^2].Trim();
        if (text.Length == 0) return false;

        // A colon is used first and a slash only when no colon is present, so "1:50" and "1/50"
        // both give 0.02.
        int colon = text.IndexOf(':');
        if (colon < 0) colon = text.IndexOf('/');
        if (colon >= 0)
        {
            if (!TryPositive(text[..colon], out double a) ||
                !TryPositive(text[(colon + 1)..], out double b))
                return false;
            scale = a / b;
            return scale > 0;
        }

        if (!TryPositive(text, out double v)) return false;
        // A single value above 1 is read as the second part of a ratio, so "50" gives 0.02, "0.5"
        // stays 0.5, and "2XP" gives 0.5 after the suffix is removed.
        scale = v > 1.0 ? 1.0 / v : v;
        return scale > 0;
    }

    public static string FormatScale(double scale)
    {
        // A scale of zero or less means no fixed scale, matching how Resolve falls back to
        // fitting.
        if (scale <= 0) return "FIT";
        double inv = 1.0 / scale;
        // Ratio form appears only when 1/scale is a whole number of at least 1: 0.02 gives "1:50",
        // 0.3 gives "0.3" and 2 gives "2".
        if (Math.Abs(inv - Math.Round(inv)) < 1e-6 && inv >= 1)
            return "1:" + ((int)Math.Round(inv)).ToString(CultureInfo.InvariantCulture);
        return scale.ToString("0.###", CultureInfo.InvariantCulture);
    }

    public static bool TryParseLock(string? input, out bool locked)
    {
        locked = false;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var t = input.Trim().ToUpperInvariant();
        if (t is "ON" or "1" or "YES" or "TRUE" or "LOCK") { locked = true; return true; }
        if (t is "OFF" or "0" or "NO" or "FALSE" or "UNLOCK") { locked = false; return true; }
        // Any other word leaves locked false and reports failure.
        return false;
    }

    private static bool TryPositive(string text, out double value)
    {
        value = 0;
        // Only invariant culture is tried, so "." is the only decimal separator accepted.
        if (!double.TryParse(text.Trim(), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double d)) return false;
        // Zero, negative, NaN and infinite values (including overflows such as "1e400") are
        // rejected, so callers can divide by the result.
        if (d <= 0 || double.IsNaN(d) || double.IsInfinity(d)) return false;
        value = d;
        return true;
    }
}
