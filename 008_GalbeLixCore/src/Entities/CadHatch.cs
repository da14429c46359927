/*
 * Holds a closed polygon hatch with its fill settings (pattern name, scale, angle, origin,
 * gradient, wipeout) and turns them into clipped pattern line segments and line-family summaries.
 * GeneratePatternSegments first tries a net borrowed from a source hatch through NhanNetTuNguon,
 * then a NetDaSinh snapshot keyed by every input, and otherwise builds a fresh net in SinhNet.
 * SinhNet sends embedded, unknown and material patterns to HatchPatternGeometry and builds
 * built-in line patterns with GenerateLineFamily, which clips rows of parallel lines to the
 * boundary. PatternFamilies mirrors the same branches in TinhHo to report (spacing, ink ratio)
 * pairs and keeps its own tuple cache. Transform postpones reshaping the embedded pattern by
 * chaining closures that run on the first read of EmbeddedPattern.
 */
using System.Text.Json.Serialization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>
/// Polygon-filled hatch region with a named <see cref="Pattern"/>.
/// </summary>
public sealed class CadHatch : Entity
{
    public const long MaxLegacySegments = 1_000_000L;

    /// <summary>
    /// Holds the pattern already loaded; after Transform it keeps the pre-transform pattern until
    /// EmbeddedPattern is read, so HasEmbeddedPattern can answer without running the deferred
    /// function.
    /// </summary>
    private HatchEmbeddedPattern? _nhung;
    // Mẫu nhúng nạp chậm: hàm này chỉ được gọi khi mẫu thật sự được đọc.
    private Func<HatchEmbeddedPattern?>? _nhungHen;

    // Họ đường lấy từ hatch nguồn, nhân theo hệ số diện tích của phép biến đổi.
    private (CadHatch Nguon, double HeSo)? _hoTuNguon;

    /// <summary>
    /// Cache for PatternFamilies: the inputs it was computed from plus the result, reused only
    /// while every stored input still matches the current one.
    /// </summary>
    private (double HeSo, string Mau, double TiLe, double Goc, Vec2 GocMau, double Buoc, bool NhanDoi,
        bool ChuyenSac, bool Che, bool CoBien, HatchEmbeddedPattern? Nhung, object? Bang,
        IReadOnlyList<(double, double)> Ho)? _hoDaTinh;

    // Net lấy từ hatch nguồn rồi nhân qua phép biến đổi, thay vì sinh lại.
    private (CadHatch Nguon, Func<Vec2, Vec2> Map)? _netNguon;

    /// <summary>
    /// Last generated net with the parameters that made it; KhopBanChup decides whether it still
    /// applies.
    /// </summary>
    private NetDaSinh? _netDaSinh;

    /// <summary>Mẫu nhúng; nạp chậm qua hàm hoãn nếu có.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HatchEmbeddedPattern? EmbeddedPattern
    {
        get
        {
            // The function is taken and cleared before it is called, so it runs at most once and
            // its result replaces _nhung.
            var ham = _nhungHen;
            if (ham is not null) { _nhungHen = null; _nhung = ham(); }
            return _nhung;
        }
        // Setting a pattern directly drops any pending deferred transform, since the new value
        // replaces what that transform would have produced.
        set { _nhung = value; _nhungHen = null; }
    }

    /// <summary>Có mẫu nhúng vẽ được — không nạp mẫu hoãn.</summary>
    [JsonIgnore]
    public bool HasEmbeddedPattern
    {
        get
        {
            var tung = _nhung;
            // An embedded pattern counts only if it belongs to the current Pattern name and has a
            // drawable line; a gradient fill overrides it.
            return tung is not null && !IsGradientFill && tung.BelongsTo(Pattern) && tung.HasDrawableLine;
        }
    }

    /// <summary>
    /// True only when no embedded pattern, gradient or wipeout accounts for the name and
    /// HatchPatterns reports the name as unknown.
    /// </summary>
    [JsonIgnore]
    public bool IsUnknownPattern =>
        !HasEmbeddedPattern && !IsGradientFill && !IsWipeout && HatchPatterns.IsUnknownName(Pattern);

    [JsonIgnore]
    public bool IsSolidFill =>
        HatchPatterns.Normalize(Pattern) == "SOLID" && !HasEmbeddedPattern && !IsUnknownPattern;

    [JsonIgnore]
    public bool HasPatternLines =>
        !IsGradientFill &&
        (HasEmbeddedPattern || IsUnknownPattern || HatchPatterns.IsLinePattern(Pattern));

    /// <summary>
    /// Guid.Empty in the id list marks a lost link, so an empty list is neither associative nor
    /// broken, and the two properties are never both true.
    /// </summary>
    public bool AssociationBroken => _bienIds.Contains(Guid.Empty);

    public bool IsAssociative => _bienIds.Count > 0 && !_bienIds.Contains(Guid.Empty);

    public bool IsGradientFill => IsGradient || HatchPatterns.Normalize(Pattern) == "GRADIENT";

    public List<Vec2> Boundary { get; set; } = new();

    public string Pattern { get; set; } = "SOLID";
    public double PatternScale { get; set; } = 1.0;
    /// <summary>
    /// Góc xoay mẫu theo ĐỘ.
    /// </summary>
    public double PatternAngleDeg { get; set; }
    /// <summary>
    /// Opacity on the byte range 0–255; the default of 128 is about half.
    /// </summary>
    public byte FillOpacity { get; set; } = 128;

    public bool PatternDouble { get; set; }

    public Vec2 PatternOrigin { get; set; }

    public double PatternSpacingMm { get; set; }

    public int GradientStyle { get; set; }

    public bool IsWipeout { get; set; }

    public bool IsRegion { get; set; }

    public bool IsGradient { get; set; }

    public int BackgroundColorIndex { get; set; }

    public int GradientColorStart { get; set; } = 5;

    public int GradientColorEnd { get; set; } = 2;

    public string? GradientName { get; set; } = "GR_LINEAR";

    public double GradientAngleDeg { get; set; }

    public bool GradientCentered { get; set; } = true;

    public bool GradientOneColor { get; set; }

    public double GradientTint { get; set; } = 1.0;

    public string? SuperHatchSource { get; set; }

    private List<Guid> _bienIds = new();

    public List<Guid> BoundaryEntityIds
    {
        get => _bienIds;
        set
        {
            // A null assignment becomes an empty list, and EnsureSlots is called with the new
            // count after every replacement.
            _bienIds = value ?? new List<Guid>();
            Drafting.HatchAssociation.EnsureSlots(_bienIds.Count);
        }
    }

    public Vec2 SeedPoint { get; set; }
    public bool HasSeedPoint { get; set; }

    public int IslandStyle { get; set; } = 1;

    private List<Guid> _daoBot = new();

    public List<Guid> ExcludedIslandIds
    {
        get => _daoBot;
        set
        {
            _daoBot = value ?? new List<Guid>();
            // Same handling as BoundaryEntityIds: null becomes an empty list before
            // EnsureExcludedSlots gets the count.
            Drafting.HatchAssociation.EnsureExcludedSlots(_daoBot.Count);
        }
    }

    public bool IsAnnotative { get; set; }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        foreach (var v in Boundary)
            yield return v;
    }

    /// <summary>
    /// A boundary of fewer than three vertices is never hit; otherwise the point hits when it is
    /// inside the polygon or within tol of any edge, the closing edge included.
    /// </summary>
    public override bool HitTest(Vec2 world, double tol)
    {
        if (Boundary.Count < 3)
            return false;
        return ContainsPoint(world) || BoundaryEdgeHit(world, tol);
    }

    /// <summary>
    /// Three tests in turn: a vertex inside the rectangle, an edge (the closing one included)
    /// crossing it, and finally the rectangle's centre inside the polygon, which catches a
    /// rectangle lying wholly within the hatch.
    /// </summary>
    public override bool IntersectsRect(Vec2 min, Vec2 max)
    {
        if (Boundary.Count < 3)
            return false;

        foreach (var v in Boundary)
        {
            if (v.X >= min.X && v.X <= max.X && v.Y >= min.Y && v.Y <= max.Y)
                return true;
        }

        for (var i = 0; i < Boundary.Count; i++)
        {
            var a = Boundary[i];
            var b = Boundary[(i + 1) % Boundary.Count];
            if (RectSelection.SegmentIntersectsRect(a, b, min, max))
                return true;
        }

        var centroid = new Vec2((min.X + max.X) / 2, (min.Y + max.Y) / 2);
        return ContainsPoint(centroid);
    }

    public override bool ContainedInRect(Vec2 min, Vec2 max)
    {
        if (Boundary.Count < 3)
            return false;
        // A polygon whose vertices all lie in an axis-aligned rectangle lies wholly inside it, so
        // testing the vertices is enough.
        return Boundary.All(v => v.X >= min.X && v.X <= max.X && v.Y >= min.Y && v.Y <= max.Y);
    }

    public override void Transform(Func<Vec2, Vec2> map)
    {
        for (var i = 0; i < Boundary.Count; i++)
            Boundary[i] = map(Boundary[i]);

        if (_nhung is not null)
        {
            // Biến đổi mẫu nhúng được hoãn tới lần đọc đầu tiên.
            var truoc = _nhungHen;
            var goc = _nhung;
            double tiLe = PatternScale, xoay = PatternAngleDeg;
            Vec2 tam = PatternOrigin;
            _nhungHen = () => (truoc?.Invoke() ?? goc).TransformedCopy(tiLe, xoay, tam, map);
        }
        // _netDaSinh is not cleared here because its stored boundary copy no longer matches, so
        // KhopBanChup rejects it.
        _netNguon = null; _hoTuNguon = null; // hình học mới — net này cũ rồi
        PatternOrigin = map(PatternOrigin);
        if (HasSeedPoint)
            SeedPoint = map(SeedPoint);
    }

    public override void ApplyGeometryFrom(Entity source)
    {
        // A source that is not a hatch is ignored, and the base geometry is left untouched too.
        if (source is not CadHatch nguon)
            return;

        base.ApplyGeometryFrom(source);
        Boundary = nguon.Boundary.ToList();
        Pattern = nguon.Pattern;
        PatternScale = nguon.PatternScale;
        PatternAngleDeg = nguon.PatternAngleDeg;
        PatternDouble = nguon.PatternDouble;
        PatternOrigin = nguon.PatternOrigin;
        PatternSpacingMm = nguon.PatternSpacingMm;
        FillOpacity = nguon.FillOpacity;
        IsWipeout = nguon.IsWipeout;
        IsRegion = nguon.IsRegion;
        IsGradient = nguon.IsGradient;
        BackgroundColorIndex = nguon.BackgroundColorIndex;
        GradientStyle = nguon.GradientStyle;
        GradientColorStart = nguon.GradientColorStart;
        GradientColorEnd = nguon.GradientColorEnd;
        GradientName = nguon.GradientName;
        GradientAngleDeg = nguon.GradientAngleDeg;
        GradientCentered = nguon.GradientCentered;
        GradientOneColor = nguon.GradientOneColor;
        GradientTint = nguon.GradientTint;
        SuperHatchSource = nguon.SuperHatchSource;
        // Reading the source's EmbeddedPattern runs any deferred transform it has; the setter then
        // drops this hatch's own pending one.
        EmbeddedPattern = nguon.EmbeddedPattern;
        _netNguon = null; _hoTuNguon = null;
        // Lists are copied so the two hatches do not share id lists, and the setters call the slot
        // checks with the new counts.
        BoundaryEntityIds = nguon.BoundaryEntityIds.ToList();
        SeedPoint = nguon.SeedPoint;
        HasSeedPoint = nguon.HasSeedPoint;
        IslandStyle = nguon.IslandStyle;
        ExcludedIslandIds = nguon.ExcludedIslandIds.ToList();
        IsAnnotative = nguon.IsAnnotative;
    }

    /// <summary>
    /// The clone gets a new Id and copied lists; its net caches start empty, so it builds its own
    /// net on first request.
    /// </summary>
    protected override Entity CloneCore() => new CadHatch
    {
        Id = Guid.NewGuid(),
        LayerId = LayerId,
        LevelId = LevelId,
        PhaseName = PhaseName,
        Boundary = Boundary.ToList(),
        Pattern = Pattern,
        PatternScale = PatternScale,
        PatternAngleDeg = PatternAngleDeg,
        PatternDouble = PatternDouble,
        PatternOrigin = PatternOrigin,
        PatternSpacingMm = PatternSpacingMm,
        FillOpacity = FillOpacity,
        IsWipeout = IsWipeout,
        IsRegion = IsRegion,
        IsGradient = IsGradient,
        BackgroundColorIndex = BackgroundColorIndex,
        GradientStyle = GradientStyle,
        GradientColorStart = GradientColorStart,
        GradientColorEnd = GradientColorEnd,
        GradientName = GradientName,
        GradientAngleDeg = GradientAngleDeg,
        GradientCentered = GradientCentered,
        GradientOneColor = GradientOneColor,
        GradientTint = GradientTint,
        SuperHatchSource = SuperHatchSource,
        EmbeddedPattern = EmbeddedPattern,
        BoundaryEntityIds = BoundaryEntityIds.ToList(),
        SeedPoint = SeedPoint,
        HasSeedPoint = HasSeedPoint,
        IslandStyle = IslandStyle,
        ExcludedIslandIds = ExcludedIslandIds.ToList(),
        IsAnnotative = IsAnnotative
    };

    public bool ContainsPoint(Vec2 p) => PointInPolygon(Boundary, p);

    public IReadOnlyList<(Vec2, Vec2)> GeneratePatternSegments() =>
        GeneratePatternSegments(out _, 1);

    public IReadOnlyList<(Vec2, Vec2)> GeneratePatternSegments(double heSo) =>
        GeneratePatternSegments(out _, heSo);

    public IReadOnlyList<(Vec2, Vec2)> GeneratePatternSegments(out bool widened) =>
        GeneratePatternSegments(out widened, 1);

    public IReadOnlyList<(Vec2, Vec2)> GeneratePatternSegments(out bool widened, double heSo)
    {
        // heSo values that are zero, negative, NaN or infinite fall back to 1.
        if (!(heSo > 0) || double.IsInfinity(heSo)) heSo = 1;

        // A borrowed net is used once and only at heSo 1: the source's segments are mapped end by
        // end (200 source segments give 200 mapped ones), and the result is stored as a snapshot
        // so later calls with unchanged inputs hit the cache below.
        if (_netNguon is { } nhan && heSo == 1)
        {
            _netNguon = null;
            var goc = nhan.Nguon.GeneratePatternSegments(out var gian);
            var dem = new List<(Vec2, Vec2)>(goc.Count);
            foreach (var (a, b) in goc)
                dem.Add((nhan.Map(a), nhan.Map(b)));
            // The snapshot records this hatch's current parameters, not the source's, because
            // later calls compare against this hatch.
            _netDaSinh = ChupBanChup(dem, gian, 1);
            widened = gian;
            return dem;
        }

        var da = _netDaSinh;
        if (da is not null && KhopBanChup(da, heSo))
        {
            widened = da.Gian;
            return da.Doan;
        }

        var net = SinhNet(out widened, heSo);
        _netDaSinh = ChupBanChup(net, widened, heSo);
        return net;
    }

    /// <summary>
    /// Ghi nhận hatch nguồn và phép biến đổi để lần sinh net sau nhân net của nguồn thay vì sinh lại.
    /// </summary>
    public void NhanNetTuNguon(CadHatch nguon, Func<Vec2, Vec2> map)
    {
        _netNguon = null; _hoTuNguon = null;
        if (!nguon.HasEmbeddedPattern || !HasEmbeddedPattern) return;
        _netNguon = (nguon, map);
        // The map's linear part is read from the images of the unit vectors minus the image of the
        // origin, which removes translation.
        Vec2 g0 = map(default), gx = map(new Vec2(1, 0)) - g0, gy = map(new Vec2(0, 1)) - g0;
        // The square root of the absolute cross product is the length scale: scaling by 2 gives
        // (2,0) and (0,2), cross 4, factor 2; a mirror gives −1, taken as 1; a collapsing map
        // gives 0 and no family link.
        var vn = Math.Sqrt(Math.Abs(Vec2.Cross(gx, gy)));
        if (vn > 1e-12 && double.IsFinite(vn)) _hoTuNguon = (nguon, vn);
    }

    public IReadOnlyList<(double, double)> PatternFamilies() => PatternFamilies(1);

    /// <summary>Các họ đường của mẫu: (bước, tỉ lệ mực).</summary>
    public IReadOnlyList<(double, double)> PatternFamilies(double heSo)
    {
        // Same heSo fallback as GeneratePatternSegments, so the two stay consistent for the same
        // argument.
        if (!(heSo > 0) || !double.IsFinite(heSo)) heSo = 1;

        // Unlike the net, the family link is not used up: each call rescales the source's spacings
        // by the factor and keeps its ink ratios.
        if (_hoTuNguon is { } ho && heSo == 1)
        {
            var goc = ho.Nguon.PatternFamilies();
            var ra = new (double, double)[goc.Count];
            for (var i = 0; i < goc.Count; i++)
                ra[i] = (goc[i].Item1 * ho.HeSo, goc[i].Item2);
            return ra;
        }

        // The user definition table is compared by reference, so replacing the table makes the
        // cache miss.
        object? bang = HatchPatternGeometry.UserDefinitions;
        if (_hoDaTinh is { } c &&
            c.HeSo.Equals(heSo) &&
            c.Mau == (Pattern ?? "") &&
            c.TiLe.Equals(PatternScale) &&
            c.Goc.Equals(PatternAngleDeg) &&
            c.GocMau.Equals(PatternOrigin) &&
            c.Buoc.Equals(PatternSpacingMm) &&
            c.NhanDoi == PatternDouble &&
            c.ChuyenSac == IsGradient &&
            c.Che == IsWipeout &&
            c.CoBien == (Boundary.Count >= 3) &&
            ReferenceEquals(c.Nhung, EmbeddedPattern) &&
            ReferenceEquals(c.Bang, bang))
            return c.Ho;

        var tinh = TinhHo(heSo);
        _hoDaTinh = (heSo, Pattern ?? "", PatternScale, PatternAngleDeg, PatternOrigin, PatternSpacingMm, PatternDouble,
            IsGradient, IsWipeout, Boundary.Count >= 3, EmbeddedPattern, bang, tinh);
        return tinh;
    }

    private IReadOnlyList<(double, double)> TinhHo(double heSo)
    {
        var ra = new List<(double, double)>();

        // Spacings are scaled by nhan, while dash lengths stay in definition units, so the dot
        // length is divided by nhan to match: nhan 2 and vach 4 give a dot of 2 definition units.
        void TuDef(HatchPatternDef def, double nhan, double vach)
        {
            foreach (var dong in def.Lines)
                ra.Add((dong.SpacingMm * nhan, TiLeMuc(dong.Dashes, vach / nhan)));
            foreach (var cham in def.Dots)
            {
                // Dots with a near-zero step are skipped; otherwise ink is the tick length over
                // the scaled step, capped at 1.
                if (cham.StepMm > 1e-12)
                    ra.Add((cham.SpacingMm * nhan, Math.Min(1.0, vach / (cham.StepMm * nhan))));
            }
        }

        // Gradients and boundaries of fewer than three vertices report no families, matching the
        // empty net SinhNet returns for them.
        if (Boundary.Count < 3 || IsGradientFill)
            return ra;

        // A non-positive or non-finite scale counts as 1 before heSo is applied: scale 0 with heSo
        // 3 gives 3.
        var nhan0 = (PatternScale > 0 && double.IsFinite(PatternScale) ? PatternScale : 1.0) * heSo;

        if (HasEmbeddedPattern)
        {
            // For embedded patterns, scale and angle are already built into gx and gy, so TuDef
            // gets a multiplier of 1.
            var (gx, gy) = EmbeddedPattern!.RelativeTo(PatternScale * heSo, PatternAngleDeg);
            var def = EmbeddedPattern.ToDefinition(gx, gy, PatternOrigin);
            TuDef(def, 1.0, HatchEmbeddedPattern.DotTickFor(def));
            return ra;
        }

        var ten = HatchPatterns.Normalize(Pattern);
        if (!HatchPatterns.IsLinePattern(ten))
        {
            if (IsUnknownPattern)
                TuDef(HatchPatternGeometry.DefinitionFor(Pattern!) ?? HatchPatternGeometry.UnknownPatternFallback, nhan0, 2.0 * nhan0);
            return ra;
        }

        if (HatchPatterns.IsMaterialPattern(ten))
        {
            var def = HatchPatternGeometry.DefinitionFor(ten);
            if (def is not null)
                TuDef(def, nhan0, 2.0 * nhan0);
            return ra;
        }

        var nguoiDung = HatchPatterns.IsUserDefined(ten);
        var bucUser = nguoiDung && PatternSpacingMm > 1e-9 ? PatternSpacingMm : 0.0;
        foreach (var def in HatchPatterns.LinesFor(ten))
        {
            var buoc = (bucUser > 0 ? bucUser : def.SpacingMm) * nhan0;
            // Ink ratio is dash over period, for example dash 3 and gap 1 give 0.75; without both
            // a dash and a gap the line is solid at 1.0.
            var muc = def.DashMm > 0 && def.GapMm > 0 ? def.DashMm / (def.DashMm + def.GapMm) : 1.0;
            ra.Add((buoc, muc));
            // The repeated entry stands for the perpendicular family that SinhNet adds for double
            // user patterns.
            if (PatternDouble && nguoiDung)
                ra.Add((buoc, muc));
        }

        return ra;
    }

    /// <summary>Tỉ lệ phần có mực trên một chu kỳ nét; nét 0 là chấm có độ dài <paramref name="vachCham"/>.</summary>
    private static double TiLeMuc(IReadOnlyList<double>? net, double vachCham)
    {
        // Positive entries are dashes, negative ones gaps and zeros dots of length vachCham: [5,
        // −2, 0, −3] with vachCham 1 gives 6/10 = 0.6. A null or empty list is solid (1.0), while
        // an all-zero list has no period and gives 0.0.
        if (net is null || net.Count == 0)
            return 1.0;

        double tong = 0, muc = 0;
        foreach (var d in net)
        {
            tong += Math.Abs(d);
            if (d > 0)
                muc += d;
            else if (d == 0)
                muc += vachCham;
        }

        if (!(tong > 1e-12))
            return 0.0;
        return Math.Min(1.0, muc / tong);
    }

    private NetDaSinh ChupBanChup(
        IReadOnlyList<(Vec2, Vec2)> doan, bool gian, double heSo) => new()
    {
        Bien = Boundary.ToArray(),
        HeSo = heSo,
        Mau = Pattern ?? "",
        TiLe = PatternScale,
        Goc = PatternAngleDeg,
        GocMau = PatternOrigin,
        NhanDoi = PatternDouble,
        BuocNguoiDung = PatternSpacingMm,
        ChuyenSac = IsGradient,
        Che = IsWipeout,
        Nhung = EmbeddedPattern,
        PhienBanNhung = EmbeddedPattern?.Version ?? 0,
        BangNguoiDung = HatchPatternGeometry.UserDefinitions,
        Doan = doan,
        Gian = gian,
    };

    private bool KhopBanChup(NetDaSinh c, double heSo)
    {
        // Every input that shapes the net is compared, including the embedded pattern's identity
        // and version, the user table's identity and each boundary vertex in order.
        if (!c.HeSo.Equals(heSo) ||
            !string.Equals(c.Mau, Pattern ?? "", StringComparison.Ordinal) ||
            !c.TiLe.Equals(PatternScale) ||
            !c.Goc.Equals(PatternAngleDeg) ||
            !c.GocMau.Equals(PatternOrigin) ||
            c.NhanDoi != PatternDouble ||
            !c.BuocNguoiDung.Equals(PatternSpacingMm) ||
            c.ChuyenSac != IsGradient ||
            c.Che != IsWipeout ||
            !ReferenceEquals(c.Nhung, EmbeddedPattern) ||
            c.PhienBanNhung != (EmbeddedPattern?.Version ?? 0) ||
            !ReferenceEquals(c.BangNguoiDung, HatchPatternGeometry.UserDefinitions) ||
            c.Bien.Length != Boundary.Count)
            return false;

        for (var i = 0; i < c.Bien.Length; i++)
        {
            if (!c.Bien[i].Equals(Boundary[i]))
                return false;
        }

        return true;
    }

    private IReadOnlyList<(Vec2, Vec2)> SinhNet(out bool widened, double heSo)
    {
        widened = false;
        if (Boundary.Count < 3)
            return Array.Empty<(Vec2, Vec2)>();

        if (HasEmbeddedPattern)
        {
            // The embedded branch passes scale 1, angle 0 and no origin because ToDefinition
            // already applied scale, angle and PatternOrigin.
            var (gx, gy) = EmbeddedPattern!.RelativeTo(PatternScale * heSo, PatternAngleDeg);
            var def = EmbeddedPattern.ToDefinition(gx, gy, PatternOrigin);
            return HatchPatternGeometry.GenerateSegmentsFrom(def, Boundary, 1.0, 0.0, default, out widened, HatchEmbeddedPattern.DotTickFor(def));
        }

        var ten = HatchPatterns.Normalize(Pattern);
        if (!HatchPatterns.IsLinePattern(ten))
        {
            if (IsUnknownPattern)
            {
                var def = HatchPatternGeometry.DefinitionFor(Pattern!) ?? HatchPatternGeometry.UnknownPatternFallback;
                var nhanVay = (PatternScale > 0 ? PatternScale : 1.0) * heSo;
                // Unknown and material patterns share a scale fallback and a dot tick of 2.0;
                // non-line patterns without an unknown name produce nothing.
                return HatchPatternGeometry.GenerateSegmentsFrom(def, Boundary, nhanVay, PatternAngleDeg, PatternOrigin, out widened, 2.0);
            }
            return Array.Empty<(Vec2, Vec2)>();
        }

        if (HatchPatterns.IsMaterialPattern(ten))
        {
            var nhan = (PatternScale > 0 ? PatternScale : 1.0) * heSo;
            return HatchPatternGeometry.GenerateSegments(
                ten, Boundary, nhan, PatternAngleDeg, PatternOrigin, out widened, 2.0);
        }

        var nhan0 = (PatternScale > 0 ? PatternScale : 1.0) * heSo;
        var gocMau = PatternAngleDeg * Math.PI / 180.0;
        var doan = new List<(Vec2, Vec2)>();
        var nhanDoi = PatternDouble && HatchPatterns.IsUserDefined(ten);
        // Mẫu người dùng có bước riêng thì dùng bước đó; 0 = dùng bước của định nghĩa mẫu.
        var bucUser = HatchPatterns.IsUserDefined(ten) && PatternSpacingMm > 1e-9 ? PatternSpacingMm : 0.0;
        foreach (var def in HatchPatterns.LinesFor(ten))
        {
            // Each definition line's own angle is added to the hatch angle, both converted from
            // degrees to radians.
            var goc = def.AngleDeg * Math.PI / 180.0 + gocMau;
            var buoc = (bucUser > 0 ? bucUser : def.SpacingMm) * nhan0;
            doan.AddRange(GenerateLineFamily(
                Boundary, buoc,
                goc, def.DashMm * nhan0, def.GapMm * nhan0, PatternOrigin,
                out var gianA));
            // widened is ORed over all families, so it reports true if any family had to be
            // thinned.
            widened |= gianA;
            if (nhanDoi) // họ vuông góc thứ hai
            {
                doan.AddRange(GenerateLineFamily(
                    Boundary, buoc, goc + Math.PI / 2,
                    def.DashMm * nhan0, def.GapMm * nhan0, PatternOrigin,
                    out var gianB));
                widened |= gianB;
            }
        }

        return doan;
    }

    public IEnumerable<Entity> ExplodeToEntities() => ExplodeToEntities(heSo: 1);

    public IEnumerable<Entity> ExplodeToEntities(double heSo)
    {
        // Solid and gradient fills become one closed polyline on the boundary; other hatches
        // become one CadLine per pattern segment.
        if (IsSolidFill || IsGradientFill)
        {
            yield return new CadPolyline
            {
                Id = Guid.NewGuid(),
                LayerId = LayerId,
                LevelId = LevelId,
                PhaseName = PhaseName,
                IsClosed = true,
                Vertices = Boundary.ToList(),
            };
            yield break;
        }

        // The method is an iterator, so the net is generated only when the result is enumerated.
        var net = GeneratePatternSegments(heSo);
        foreach (var (p0, p1) in net)
        {
            yield return new CadLine
            {
                Id = Guid.NewGuid(),
                LayerId = LayerId,
                LevelId = LevelId,
                PhaseName = PhaseName,
                Start = p0,
                End = p1,
            };
        }
    }

    public static IReadOnlyList<(Vec2, Vec2)> GenerateAnsi31Segments(
        IReadOnlyList<Vec2> boundary,
        double spacing = 50.0,
        double angleRad = Math.PI / 4.0)
    {
        // ANSI31 không nét đứt.
        return GenerateLineFamily(boundary, spacing, angleRad, 0, 0, default);
    }

    public static IReadOnlyList<(Vec2, Vec2)> GenerateLineFamily(
        IReadOnlyList<Vec2> boundary, double spacing, double angleRad,
        double dashMm, double gapMm, Vec2 patternOrigin = default) =>
        GenerateLineFamily(boundary, spacing, angleRad, dashMm, gapMm, patternOrigin, out _);

    /// <summary>
    /// Sinh một họ đường song song cắt theo đa giác biên.
    /// <paramref name="widened"/> là true khi bước được nới ra để giới hạn số đoạn.
    /// </summary>
    public static IReadOnlyList<(Vec2, Vec2)> GenerateLineFamily(
        IReadOnlyList<Vec2> boundary, double spacing, double angleRad,
        double dashMm, double gapMm, Vec2 patternOrigin, out bool widened)
    {
        widened = false;
        // A boundary of fewer than three vertices, or a non-positive or non-finite spacing, gives
        // no segments.
        if (boundary.Count < 3 || spacing <= 1e-9 || !double.IsFinite(spacing))
            return Array.Empty<(Vec2, Vec2)>();

        // Despite its name, origin is the unit direction along the lines; normal is perpendicular
        // and measures each row's offset.
        var origin = new Vec2(Math.Cos(angleRad), Math.Sin(angleRad)).Normalized();
        var normal = origin.Perp().Normalized();

        var minN = double.MaxValue;
        var maxN = double.MinValue;
        var minT = double.MaxValue;
        var maxT = double.MinValue;
        // Projecting the vertices gives the range of row offsets on the normal and the row length
        // along the lines.
        foreach (var point in boundary)
        {
            var dn = Vec2.Dot(point, normal);
            minN = Math.Min(minN, dn);
            maxN = Math.Max(maxN, dn);

            var dt = Vec2.Dot(point, origin);
            minT = Math.Min(minT, dt);
            maxT = Math.Max(maxT, dt);
        }

        if (!double.IsFinite(minN) || !double.IsFinite(maxN) ||
            !double.IsFinite(minT) || !double.IsFinite(maxT))
            return Array.Empty<(Vec2, Vec2)>();

        var dashed = dashMm > 0 && gapMm > 0;
        var rowLen = maxT - minT;

        // Ước lượng số đoạn với hệ số nới; nới gấp đôi cho tới khi dưới một triệu đoạn.
        double Uoc(double an)
        {
            // Estimated count is rows times dashes per row, with 3 extra rows for the margins: a
            // range of 1000 at spacing 0.001 gives 1,000,003 rows, so the factor doubles once to
            // bring it to 500,003.
            var bd = (maxN - minN) / (spacing * an) + 3;
            var hang = dashed ? rowLen / ((dashMm + gapMm) * an) + 1 : 1;
            return bd * hang;
        }
        var factor = 1.0;
        while (Uoc(factor) > 1_000_000 && factor < 1e18)
            factor *= 2;
        // Dash and gap grow with spacing so the pattern keeps its proportions while thinning.
        if (factor > 1)
        {
            widened = true;
            spacing *= factor;
            dashMm *= factor;
            gapMm *= factor;
        }

        var doan = new List<(Vec2, Vec2)>();
        // Rows are placed at uOrigin plus whole multiples of spacing, so they stay fixed to the
        // pattern origin: uOrigin 0.3, spacing 1 and minN 5 give ceil(3.7) = 4, so the first row
        // is at 4.3, and rows continue to maxN + spacing.
        var uOrigin = Vec2.Dot(patternOrigin, normal);
        for (
            var u = uOrigin + Math.Ceiling((minN - spacing - uOrigin) / spacing) * spacing;
            u <= maxN + spacing;
            u += spacing)
        {
            // Because normal is a unit vector, this point projects to offset u and serves as the
            // row's base point.
            var point = normal * u;

            var giao = new List<double>();
            for (var i = 0; i < boundary.Count; i++)
            {
                var p0 = boundary[i];
                var p1 = boundary[(i + 1) % boundary.Count];
                if (TryInfiniteLineSegmentIntersection(point, origin, p0, p1, out var t))
                    giao.Add(t);
            }

            if (giao.Count < 2)
                continue;

            // Sorted crossing parameters are paired as enter and exit under the even–odd rule.
            giao.Sort();
            for (var i = 0; i + 1 < giao.Count; i += 2)
            {
                var t0 = giao[i];
                var t1 = giao[i + 1];
                if (t1 - t0 < 1e-6)
                    continue;

                var s0 = point + origin * t0;
                var s1 = point + origin * t1;

                var mid = new Vec2((s0.X + s1.X) / 2, (s0.Y + s1.Y) / 2);
                // The midpoint test drops pairs that fall outside the polygon, such as spans
                // between a hole's exit and a later entry.
                if (!PointInPolygon(boundary, mid))
                    continue;

                if (dashMm > 0 && gapMm > 0)
                    doan.AddRange(DashSegment(s0, s1, dashMm, gapMm));
                else
                    doan.Add((s0, s1));
            }
        }

        return doan;
    }

    /// <summary>
    /// Dashes and gaps alternate from p0 and the last piece is clipped at p1: length 10 with dash 3
    /// and gap 2 gives [0,3] and [5,8].
    /// </summary>
    private static IEnumerable<(Vec2, Vec2)> DashSegment(Vec2 p0, Vec2 p1, double dash, double gap)
    {
        var delta = p1 - p0;
        var len = delta.Length;
        if (len < 1e-6)
            yield break;

        var dir = delta * (1.0 / len);
        double x = 0;
        var on = true;
        while (x < len - 1e-9)
        {
            var bước = on ? dash : gap;
            var x1 = Math.Min(x + bước, len);
            if (on && x1 - x > 1e-6)
                yield return (p0 + dir * x, p0 + dir * x1);

            x = x1;
            on = !on;
        }
    }

    /// <summary>
    /// Even–odd ray cast towards +X; the crossing test already excludes edges of equal Y, so the
    /// epsilon only guards the division. Points exactly on an edge may fall either way, which
    /// HitTest covers with BoundaryEdgeHit.
    /// </summary>
    private static bool PointInPolygon(IReadOnlyList<Vec2> boundary, Vec2 p)
    {
        if (boundary.Count < 3)
            return false;

        bool inside = false;
        for (int i = 0, j = boundary.Count - 1; i < boundary.Count; j = i++)
        {
            var pi = boundary[i];
            var pj = boundary[j];
            if ((pi.Y > p.Y) != (pj.Y > p.Y) &&
                p.X < (pj.X - pi.X) * (p.Y - pi.Y) / ((pj.Y - pi.Y) + double.Epsilon) + pi.X)
                inside = !inside;
        }

        return inside;
    }

    private static bool TryInfiniteLineSegmentIntersection(
        Vec2 origin, Vec2 dir, Vec2 a, Vec2 b, out double t)
    {
        t = 0;
        var seg = b - a;
        var denom = Vec2.Cross(dir, seg);
        if (Math.Abs(denom) < 1e-12)
            return false;

        var delta = a - origin;
        // An edge counts only when its ends lie on opposite sides of the line, a vertex on the
        // line being taken as the non-positive side, so a shared vertex is counted once. The
        // line's parameter t is unbounded apart from a 1e12 guard against near-parallel blow-up.
        if ((Vec2.Cross(dir, a - origin) > 0) == (Vec2.Cross(dir, b - origin) > 0))
            return false;

        // t solves origin + dir·t lying on the edge's line, by crossing both sides with the edge
        // vector.
        t = Vec2.Cross(delta, seg) / denom;
        return Math.Abs(t) <= 1e12;
    }

    private bool BoundaryEdgeHit(Vec2 world, double tol)
    {
        // The modulo wraps the last vertex back to the first, so the closing edge is tested too.
        for (var i = 0; i < Boundary.Count; i++)
        {
            var p0 = Boundary[i];
            var p1 = Boundary[(i + 1) % Boundary.Count];
            if (CadLine.PointToSegmentDistance(world, p0, p1) <= tol)
                return true;
        }

        return false;
    }

    /// <summary>Bản chụp net đã sinh cùng các tham số tạo ra nó.</summary>
    private sealed class NetDaSinh
    {
        public required Vec2[] Bien { get; init; }
        public required string Mau { get; init; }
        public double TiLe { get; init; }
        public double Goc { get; init; }
        public Vec2 GocMau { get; init; }
        public bool NhanDoi { get; init; }
        public double BuocNguoiDung { get; init; }
        public bool ChuyenSac { get; init; }
        public bool Che { get; init; }
        public HatchEmbeddedPattern? Nhung { get; init; }
        /// <summary>
        /// Version of the embedded pattern when snapshotted, or 0 without one, so an in-place
        /// change invalidates the net.
        /// </summary>
        public int PhienBanNhung { get; init; }
        public object? BangNguoiDung { get; init; }
        /// <summary>
        /// The exact list returned to the caller, handed out again on every cache hit.
        /// </summary>
        public required IReadOnlyList<(Vec2, Vec2)> Doan { get; init; }
        public bool Gian { get; init; }
        /// <summary>
        /// Defaults to 1, the scale used for nets borrowed from a source hatch.
        /// </summary>
        public double HeSo { get; init; } = 1;
    }
}
