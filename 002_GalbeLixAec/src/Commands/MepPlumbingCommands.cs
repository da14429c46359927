using System;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Đăng ký lệnh cấp thoát nước.
/// </summary>
public static class MepPlumbingCommands
{
    internal const string LayerName = "PLUMB";

    public static void Register(CommandEngine engine)
    {
        // Plumbing references are registered before the commands, so reference lookups know these
        // kinds when the commands run.
        AecPlumbingReferences.Register();
        EntityKindRegistry.Register("SANFIX", "Thiết bị vệ sinh", e => e is AecPlumbingFixture);
        EntityKindRegistry.Register("PIPE", "Ống cấp thoát nước", e => e is AecPipeRun);

        engine.RegisterMany(new[] { "PLUMBFIX", "PLUMBFIXTURE", "PFIX" }, () => new PlumbFixtureCommand());
        engine.RegisterMany(new[] { "PLUMBPIPE", "PPIPE" }, () => new PlumbPipeCommand());
        engine.RegisterMany(new[] { "PLUMBRISER", "PRISER" }, () => new PlumbRiserCommand());
        engine.Register("PLUMBASSIGN", () => new PlumbAssignCommand());
        engine.Register("PLUMBLIST", () => new PlumbListCommand());
        engine.Register("PLUMBCHECK", () => new PlumbCheckCommand());
    }
}

/// <summary>
/// Đọc số từ dòng lệnh theo ngôn ngữ giao diện và cả bất biến.
/// </summary>
internal static class PlumbNumberParser
{
    public static bool TryDouble(string text, out double value)
    {
        string s = (text ?? "").Trim();
        // Invariant culture is tried first, so "1.5" reads the same whatever the interface
        // language.
        if (double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value))
            return true;
        if (double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out value))
            return true;
        // Last fallback for a decimal comma: "1,5" becomes 1.5. Under the invariant culture,
        // "1,500" has already been read as a thousands group and returns 1500.
        return double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>Đường kính DN là số nguyên; dòng lệnh có thể gõ <c>100</c> hoặc <c>100.0</c>.</summary>
    public static bool TryInt(string text, out int value)
    {
        value = 0;
        if (!TryDouble(text, out double d)) return false;
        // Rounded rather than truncated, so 99.6 gives 100.
        value = (int)Math.Round(d);
        return true;
    }

    /// <summary>
    /// Độ dốc nhập ở dạng phẩy (<c>0.02</c>), phần trăm (<c>2%</c>) hay
    /// tỷ lệ (<c>1/50</c>). Trả độ dốc phẩy: <c>2%</c> ra <c>0.02</c>.
    /// </summary>
    public static bool TrySlope(string text, out double slope)
    {
        slope = 0;
        string s = (text ?? "").Trim();
        if (s.Length == 0) return false;

        if (s.EndsWith('%'))
        {
            // "2%" reads as 2 and gives 0.02; a bare "%" fails.
            if (!TryDouble(s[..^1], out double pct)) return false;
            slope = pct / 100.0;
            return true;
        }

        int div = s.IndexOf('/');
        // A slash at position 0 is not a ratio, so "/50" falls through to a plain number and
        // fails.
        if (div > 0)
        {
            if (!TryDouble(s[..div], out double a) || !TryDouble(s[(div + 1)..], out double b))
                return false;
            // A zero denominator is rejected instead of yielding infinity; "1/50" gives 0.02.
            if (Math.Abs(b) < 1e-12) return false;
            slope = a / b;
            return true;
        }

        return TryDouble(s, out slope);
    }
}
