/*
 * Maps hatch pattern names typed by users or read from files onto a fixed set of presets, and
 * supplies stroke families for the classic ones. Normalize is the hub: it uppercases, drops any
 * comma suffix and folds aliases onto a preset name, sending anything unmatched to SOLID;
 * IsMaterialPattern, IsUserDefined, IsLinePattern, LinesFor and IsUnknownName all run through it.
 * Because unknown names and SOLID itself both normalize to SOLID, IsUnknownName re-reads the raw
 * text to tell them apart.
 */
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>Preset hatch names. Built-ins keep their historical line definitions.</summary>
public static class HatchPatterns
{
    public const string Solid  = "SOLID";
    public const string Ansi31 = "ANSI31";
    public const string Ansi32 = "ANSI32";
    public const string Ansi37 = "ANSI37";
    public const string Line   = "LINE";
    public const string Dots   = "DOTS";
    public const string Brick  = "BRICK";
    public const string Gradient = "GRADIENT";

    /// <summary>
    /// Base spacing for most built-in families; Ansi31AngleRadians is the radian form of the 45
    /// degrees used in the ANSI31 table entry.
    /// </summary>
    public const double Ansi31SpacingMm = 50;
    public const double Ansi31AngleRadians = Math.PI / 4.0;

    public const string Concrete = "CONCRETE";
    public const string ReinforcedConcrete = "CONCRETE-R";
    public const string Masonry = "MASONRY";
    public const string Mortar = "MORTAR";
    public const string Earth = "EARTH";
    public const string Sand = "SAND";
    public const string Gravel = "GRAVEL";
    public const string SteelSection = "STEELSECT";
    public const string Wood = "WOOD";
    public const string WoodEnd = "WOOD-END";
    public const string Insulation = "INSULATION";
    public const string Glass = "GLASS";
    public const string Tile = "TILE";
    public const string Fill = "FILL";
    public const string Water = "WATER";
    public const string Hollow = "HOLLOW";
    public const string Waterproof = "WATERPROOF";
    public const string Metal = "METAL";
    public const string Screed = "SCREED";
    public const string Rubble = "RUBBLE";
    public const string Gypsum = "GYPSUM";
    public const string Mesh = "MESH";
    public const string Stone = "STONE";
    public const string Asphalt = "ASPHALT";
    public const string Foam = "FOAM";
    public const string Grass = "GRASS";

    /// <summary>
    /// Lists the same 26 names that IsMaterialPattern tests; keep both in step when adding a
    /// material.
    /// </summary>
    public static readonly IReadOnlyList<string> MaterialPatterns = new[]
    {
        Concrete, ReinforcedConcrete, Masonry, Mortar, Screed, Earth, Fill,
        Sand, Gravel, Rubble, Stone, Asphalt, SteelSection, Mesh, Metal,
        Wood, WoodEnd, Insulation, Foam, Glass, Gypsum, Tile, Hollow,
        Waterproof, Water, Grass,
    };

    public static readonly IReadOnlyList<string> ClassicPatterns = new[]
    {
        Ansi31, Ansi32, Ansi37, Line, Dots, Brick,
    };

    public static bool IsMaterialPattern(string? pattern)
    {
        string p = Normalize(pattern);
        // Normalizes first, so aliases count too: "BETONG" yields CONCRETE and returns true.
        return p is Concrete or ReinforcedConcrete or Masonry or Mortar or Screed or Earth or Fill
            or Sand or Gravel or Rubble or Stone or Asphalt or SteelSection or Mesh or Metal
            or Wood or WoodEnd or Insulation or Foam or Glass or Gypsum or Tile or Hollow
            or Waterproof or Water or Grass;
    }

    /// <summary>
    /// Only LINE and its alias LINES count as user-defined.
    /// </summary>
    public static bool IsUserDefined(string? pattern)
        => Normalize(pattern) == Line;

    public static bool IsLinePattern(string? pattern)
    {
        string p = Normalize(pattern);
        // True for the six classic presets and every material; SOLID and GRADIENT are excluded.
        bool builtIn = p == Ansi31 || p == Ansi32 || p == Ansi37 || p == Line || p == Dots || p == Brick;
        return builtIn || IsMaterialPattern(p);
    }

    /// <summary>Definitions from the built-in table.</summary>
    public static IReadOnlyList<HatchLineDef> LinesFor(string? pattern) => Normalize(pattern) switch
    {
        Ansi32 => new[]
        {
            new HatchLineDef(45, Ansi31SpacingMm),
            new HatchLineDef(135, Ansi31SpacingMm),
        },
        Ansi37 => new[]
        {
            new HatchLineDef(0, Ansi31SpacingMm),
            new HatchLineDef(90, Ansi31SpacingMm),
        },
        Line => [new HatchLineDef(0, Ansi31SpacingMm)],
        Dots => [new HatchLineDef(45, 40.0, DashMm: 8.0, GapMm: 16.0)],
        Brick => new[]
        {
            new HatchLineDef(0, Ansi31SpacingMm),
            new HatchLineDef(90, 100),
        },
        Ansi31 => [new HatchLineDef(45, Ansi31SpacingMm)],
        _ => Array.Empty<HatchLineDef>(),
    };

    /// <summary>Name does not map to a preset.</summary>
    public static bool IsUnknownName(string? pattern)
    {
        // A name that normalizes to anything but SOLID is a known preset.
        if (Normalize(pattern) != Solid)
            return false;

        // Same trim, uppercase and comma strip as Normalize, so "AR-CONC,1" leaves "AR-CONC" and
        // reports true, while "solid" or blank input reports false.
        string raw = (pattern ?? "").Trim().ToUpperInvariant();
        string kieu = BoHauToKieu(raw);
        return kieu.Length > 0 && kieu != Solid;
    }

    private static string BoHauToKieu(string p)
    {
        // Keeps text before the first comma, trimmed at the end: "ANSI31, 2" gives "ANSI31". With
        // no comma, or a comma at index 0, the string is returned whole.
        int comma = p.IndexOf(',');
        return comma <= 0 ? p : p[..comma].TrimEnd();
    }

    /// <summary>
    /// Resolves legacy aliases to a preset name; unknown names map to SOLID.
    /// </summary>
    public static string Normalize(string? pattern)
    {
        // Null, empty and whitespace-only input all count as SOLID.
        if (string.IsNullOrWhiteSpace(pattern))
            return Solid;

        string p = BoHauToKieu(pattern.Trim().ToUpperInvariant());

        // Checks run in order and the first match wins; for example " ansi33 ,1" trims and
        // uppercases to "ANSI33 ,1", strips to "ANSI33", and returns ANSI31.
        if (p is Ansi31 or "ANSI33" or "ANSI35")
            return Ansi31;
        if (p is Ansi32 or "ANSI34" or "ANSI36" or "ANSI38" or "STEEL")
            return Ansi32;
        if (p is Ansi37 or "NET" or "GRID")
            return Ansi37;
        if (p is "LINES" or Line)
            return Line;
        if (p is "DOT" or Dots)
            return Dots;
        // AR-BRSTD is caught here, before the AR- prefix rule below would send it to SOLID.
        if (p is Brick or "AR-BRSTD")
            return Brick;
        // GRADIENT passes through unchanged so gradient fills keep their name.
        if (p == Gradient)
            return Gradient;
        // Material aliases start here; each group maps several spellings onto one material
        // constant.
        if (p is "BETONG" or Concrete or "BE-TONG")
            return Concrete;
        if (p is "BTCT" or ReinforcedConcrete or "REINFCONC")
            return ReinforcedConcrete;
        if (p is "GACH" or Masonry or "GACHXAY" or "BRICKWORK")
            return Masonry;
        if (p is Mortar or "VUA" or "PLASTER" or "VUATRAT")
            return Mortar;
        if (p is Earth or "DAT" or "SOIL" or "DATTUNHIEN")
            return Earth;
        if (p is "CATDEM" or "CAT" or Sand)
            return Sand;
        if (p is "DA-DAM" or Gravel or "DADAM")
            return Gravel;
        if (p is "THEPHINH" or SteelSection or "STEELSECTION")
            return SteelSection;
        if (p is "TIMBER" or "GODOC" or Wood or "GO")
            return Wood;
        if (p is WoodEnd or "ENDGRAIN" or "GONGANG" or "WOODEND")
            return WoodEnd;
        if (p is "INSUL" or Insulation or "CACHNHIET")
            return Insulation;
        if (p is Glass or "KINH")
            return Glass;
        if (p is "GACHOP" or "OPLAT" or Tile or "GACHLAT")
            return Tile;
        if (p is "DATDAP" or "DAPNEN" or Fill)
            return Fill;
        if (p is Water or "NUOC")
            return Water;
        if (p is Hollow or "GACHRONG" or "BLOCKRONG")
            return Hollow;
        if (p is "BITUM" or Waterproof or "CHONGTHAM")
            return Waterproof;
        if (p is Metal or "TON" or "THEPTAM" or "KIMLOAI")
            return Metal;
        if (p is Screed or "VUALOT" or "BETONGLOT")
            return Screed;
        if (p is Rubble or "DAHOC")
            return Rubble;
        if (p is Gypsum or "THACHCAO")
            return Gypsum;
        if (p is Mesh or "LUOITHEP")
            return Mesh;
        if (p is Stone or "DAOP" or "DAMARBLE" or "DAGRANITE")
            return Stone;
        if (p is Asphalt or "BETONGNHUA" or "NHUADUONG")
            return Asphalt;
        if (p is "XOP" or "EPS" or Foam)
            return Foam;
        if (p is "THAMCO" or Grass)
            return Grass;
        // Any other AR- name has no preset and falls back to SOLID.
        if (p.StartsWith("AR-", StringComparison.Ordinal))
            return Solid;

        // Every name not matched above, including SOLID itself, ends as SOLID.
        return p switch
        {
            Solid => Solid,
            _ => Solid,
        };
    }
}
