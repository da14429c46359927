/*
 * Registers the reinforcement commands, several aliases each, together with the entity kinds they
 * use. Also provides shared helpers: TimCauKien finds the host member under a picked point, and
 * RebarParams parses a compact parameter line into optional fields. Parse tries each token against
 * the recognised forms in a fixed order, and a later token overwrites an earlier value for the
 * same field.
 */
using System.Globalization;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>Đăng ký các lệnh cốt thép.</summary>
public static class RebarCommands
{
    public static void Register(CommandEngine engine)
    {
        AecRebarReferences.Register();

        // Each kind key is paired with a display name and a type test on the entity.
        EntityKindRegistry.Register("REBAR", "Thép dọc", e => e is AecRebar);
        EntityKindRegistry.Register("STIRRUP", "Thép đai", e => e is AecStirrup);
        EntityKindRegistry.Register("REINF", "Cốt thép", e => e is AecReinforcement);

        engine.RegisterMany(new[] { "REBAR", "REBARADD", "ADREBAR", "RB" },
                            () => new RebarCommand());
        engine.RegisterMany(new[] { "STIRRUP", "STIRRUPADD", "ADSTIRRUP", "STIR" },
                            () => new StirrupCommand());
        engine.RegisterMany(new[] { "REBARLIST", "RBLIST" }, () => new RebarListCommand());
        engine.RegisterMany(new[] { "REBARCHECK", "RBCHECK" }, () => new RebarCheckCommand());
        engine.RegisterMany(new[] { "REBARSECTION", "RBSECTION" }, () => new RebarSectionCommand());
    }

    /// <summary>Cấu kiện chứa cốt thép trên tầng hiện hành tại điểm — dùng chung cho mọi lệnh chỉ điểm.</summary>
    internal static Entity? TimCauKien(CommandContext ctx, Vec2 diem)
        => ctx.Document.ActiveEntities
              .FirstOrDefault(e => RebarHost.TryDescribe(e, out _) && e.HitTest(diem, 0));
}

/// <summary>Một dòng tham số kiểu <c>2d22 L12000 BV40 N2 CV</c> — mọi phần đều tuỳ chọn.</summary>
internal sealed class RebarParams
{
    public int? Count { get; set; }
    public double? Diameter { get; set; }
    public double? Length { get; set; }
    public double? Cover { get; set; }
    public int? AnchoredEnds { get; set; }
    public RebarPlacement? Placement { get; set; }
    public string? Grade { get; set; }

    /// <summary>
    /// True once any token was recognised.
    /// </summary>
    public bool Any => Count is not null || Diameter is not null || Length is not null
        || Cover is not null || AnchoredEnds is not null || Placement is not null || Grade is not null;

    public static RebarParams Parse(string? text)
    {
        var r = new RebarParams();
        foreach (var raw in (text ?? "").Split(new[] { ' ', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string s = raw.Trim();
            if (s.Length == 0) continue;
            // U is used to match keywords, while s keeps the original text for the numeric parts.
            string U = s.ToUpperInvariant();
            // Whole-token keywords are tried first, so a lone "D" means bottom placement, not a
            // diameter.
            if (U == "CV") { r.Placement = RebarPlacement.Perimeter; continue; }
            if (U == "T") { r.Placement = RebarPlacement.Top; continue; }
            if (U == "D") { r.Placement = RebarPlacement.Bottom; continue; }
            // The cover rule runs before the grade rule. "BV40" would fail the grade test anyway,
            // because "V40" is not a number.
            if (U.StartsWith("BV", StringComparison.Ordinal) && So(s[2..], out var bv))
            { r.Cover = bv; continue; }
            if (U.StartsWith("L", StringComparison.Ordinal) && So(s[1..], out var len))
            { r.Length = len; continue; }
            // The clamp runs before the cast, so "N3" gives 2 and "N1.7" gives 1.
            if (U.StartsWith("N", StringComparison.Ordinal) && So(s[1..], out var an))
            { r.AnchoredEnds = (int)Math.Clamp(an, 0, 2); continue; }
            // Stores the whole token in upper case, e.g. "m20" gives grade "M20".
            if (U[0] is 'M' or 'B' or 'C' or '#' && So(s[1..], out _)) { r.Grade = U; continue; }
            // "2d22" or "2@22" splits at index 1 into count 2 and diameter 22; a count of "2.6"
            // rounds to 3.
            int d = s.IndexOfAny(TachThanh);
            if (d > 0 && So(s[..d], out var so) && So(s[(d + 1)..], out var dk))
            { r.Count = (int)Math.Round(so); r.Diameter = dk; continue; }
            // A leading marker alone, as in "Ø22", sets only the diameter.
            if (d == 0 && So(s[1..], out var dk2))
            { r.Diameter = dk2; continue; }
            // A bare number is a diameter. Any token matching none of the rules is skipped without
            // notice.
            if (So(s, out var so2)) r.Diameter = so2;
        }
        return r;
    }

    /// <summary>
    /// Accepts a comma as the decimal mark and rejects NaN.
    /// </summary>
    internal static bool So(string s, out double v)
        => double.TryParse(s.Replace(',', '.'), NumberStyles.Float,
                           CultureInfo.InvariantCulture, out v) && !double.IsNaN(v);

    private static readonly char[] TachThanh = { 'd', 'D', 'Ø', 'ø', '@' };
}
