using System.Text.Json.Serialization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>
/// Đường dẫn ghi chú (Leader): hai hoặc nhiều đỉnh,
/// điểm cuối cùng là nơi chèn nội dung văn bản.
/// </summary>
public sealed class CadLeader : Entity
{
    /// <summary>Cỡ mũi tên mặc định (mm bản vẽ) khi <see cref="ArrowSizeMm"/> không hiệu lực.</summary>
    public const double DefaultArrowSizeMm = 100d;

    /// <summary>Hệ số khoảng cách dòng (bội số của cao chữ).</summary>
    public const double BuocDong = 1.2;

    /// <summary>
    /// Bố trí khối chữ: neo, căn phải hay không, số dòng và cao chữ.
    /// </summary>
    public readonly record struct BoTriChu(Vec2 Neo, bool CanPhai, int SoDong, double CaoChu);

    /// <summary>Các đỉnh của đường dẫn.</summary>
    public List<Vec2> Vertices { get; set; } = new List<Vec2>();

    /// <summary>Nội dung chú thích (nhiều dòng tách bằng '\n').</summary>
    public string Text { get; set; } = "";

    /// <summary>Cao chữ (mm bản vẽ).</summary>
    public double TextHeight { get; set; } = 250d;

    /// <summary>Loại mũi tên ở mút đầu đường dẫn.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public DimArrowheadKind ArrowKind { get; set; }

    /// <summary>
    /// Kích thước mũi tên (mm bản vẽ). 0, âm hoặc vô hạn ⇒ dùng
    /// <see cref="DefaultArrowSizeMm"/> × tỷ lệ (xem <see cref="CoMuiTenHieuLuc(double)"/>).
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double ArrowSizeMm { get; set; } = 0d;

    /// <summary>
    /// Cỡ mũi tên hiển thị (mm bản vẽ) — xem <see cref="ArrowSizeMm"/>.
    /// </summary>
    public double CoMuiTenHieuLuc(double mleaderScale = 1.0)
    {
        // Only a positive, finite stored size wins. NaN also fails the > 0 test, so it falls back
        // to the default as well.
        if (ArrowSizeMm > 0.0 && !double.IsInfinity(ArrowSizeMm))
            return ArrowSizeMm;
        // A zero or negative scale counts as 1, so the result is always at least 100 here. For
        // example, with scale 0.5 the size is 50, and with scale -2 it is 100.
        return DefaultArrowSizeMm * (mleaderScale > 0.0 ? mleaderScale : 1.0);
    }

    /// <summary>
    /// Điểm chèn chú thích — đỉnh cuối (gốc tọa độ khi chưa có đỉnh).
    /// </summary>
    public Vec2 TextPosition => Vertices.Count > 0 ? Vertices[^1] : Vec2.Zero;

    /// <summary>
    /// Chữ nằm bên trái: đoạn cuối đi về phía trái.
    /// </summary>
    [JsonIgnore]
    public bool ChuBenTrai => Vertices.Count >= 2 && Vertices[^1].X < Vertices[^2].X;

    /// <summary>Chế độ neo chữ khi chữ nằm bên trái.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public DiemGanChuDuongDan GanChuTrai { get; set; }

    /// <summary>Chế độ neo chữ khi chữ nằm bên phải.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public DiemGanChuDuongDan GanChuPhai { get; set; }

    /// <summary>Vẽ thêm đường gạch ngang ngay dưới dòng cuối của chữ.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool GachChanDongCuoi { get; set; }

    /// <summary>
    /// Chế độ neo hiệu lực — <see cref="GanChuTrai"/> hoặc <see cref="GanChuPhai"/>
    /// theo <see cref="ChuBenTrai"/>.
    /// </summary>
    [JsonIgnore]
    public DiemGanChuDuongDan GanChuHieuLuc => ChuBenTrai ? GanChuTrai : GanChuPhai;

    /// <summary>
    /// Tính bố trí khối chữ quanh đỉnh cuối: neo dịch theo chế độ neo và khoảng hở
    /// <paramref name="khoangHoMm"/> (chỉ áp dụng khi chế độ neo khác mặc định).
    /// </summary>
    public BoTriChu TinhBoTriChu(double khoangHoMm = 62.5)
    {
        var neo = TextPosition;              // cạnh có chữ (đỉnh cuối)
        double caoChu = TextHeight;
        // Số dòng = số ký tự xuống dòng + 1 (dòng rỗng vẫn chiếm chiều cao).
        int soDong = string.IsNullOrEmpty(Text)
            ? 1 : Text.Split('\n').Length;
        // Chữ nằm bên trái đường dẫn ⇒ khối chữ căn phải tại neo.
        bool canPhai = ChuBenTrai;
        // This must use the same left/right choice as GanChuHieuLuc. The default enum value means
        // no anchor shift and no gap.
        var neoHieuLuc = canPhai ? GanChuTrai : GanChuPhai;
        bool hoCount = neoHieuLuc != default;
        double buoc = BuocDong * caoChu;
        double tongCao = (soDong - 1) * buoc;
        // This is the vertical shift of the first line's baseline from the end vertex, where
        // tongCao is the span from the first baseline to the last. For example, with 3 lines and
        // height 250: buoc = 300 and tongCao = 600. GiuaKhoiChu then gives -(250-600)/2 = 175, and
        // DayDongCuoi gives 600.
        double dyLineNeo = neoHieuLuc switch
        {
            DiemGanChuDuongDan.DinhDongDau => -caoChu,
            DiemGanChuDuongDan.GiuaDongDau => -caoChu / 2,
            DiemGanChuDuongDan.GiuaKhoiChu => -(caoChu - tongCao) / 2,
            DiemGanChuDuongDan.GiuaDongCuoi => -caoChu / 2 + tongCao,
            DiemGanChuDuongDan.DayDongCuoi => tongCao,                // cạnh DƯỚI dòng CUỐI
            _ => 0.0
        };
        // The gap moves the text away from the leader. It is subtracted when the text sits on the
        // left and added when it sits on the right.
        double khoangHo = hoCount ? khoangHoMm : 0.0;
        var toaDoNeo = neo + new Vec2(canPhai ? -khoangHo : khoangHo,
                                      dyLineNeo);
        return new BoTriChu(toaDoNeo, canPhai, soDong, caoChu);
    }

    /// <summary>
    /// Đoạn gạch ngang ngay dưới dòng cuối (khi <see cref="GachChanDongCuoi"/>);
    /// <c>null</c> khi không có chữ hoặc bề rộng không hợp lệ.
    /// </summary>
    public (Vec2 TrenTrai, Vec2 TrenPhai)? DoanGachChan(double beRongChu)
    {
        if (!GachChanDongCuoi || string.IsNullOrEmpty(Text) || beRongChu <= 0
            || !double.IsFinite(beRongChu)) return null;
        // The default gap of 62.5 is used here, so the underline lines up only with text laid out
        // using that same default.
        var (neo, canPhai, soDong, caoChu) = TinhBoTriChu();
        // Dưới dòng cuối, chừa thêm 0.15 × cao chữ.
        double doan = neo.Y - (soDong - 1) * BuocDong * caoChu - 0.15 * caoChu;
        // Right-aligned text ends at the anchor X, so the underline extends to the left.
        // Left-aligned text starts at the anchor X, so the underline extends to the right.
        return canPhai
            ? (new Vec2(neo.X - beRongChu, doan), new Vec2(neo.X, doan))
            : (new Vec2(neo.X, doan), new Vec2(neo.X + beRongChu, doan));
    }

    /// <summary>
    /// Chiều rộng khối chữ (dòng rộng nhất; 0 khi không có văn bản).
    /// </summary>
    public double BeRongChu()
    {
        if (string.IsNullOrEmpty(Text)) return 0;
        double rong = 0;
        foreach (var dong in Text.Split('\n'))
            rong = Math.Max(rong, TextMetrics.DoBeRong(dong, "", TextHeight));
        // This guards against a negative width from measurement, so the result is never below 0.
        return rong <= 0 ? 0 : rong;
    }

    /// <summary>
    /// Hướng từ đỉnh đầu tới đỉnh kế (mặc định (1,0) khi thiếu đỉnh hoặc đoạn suy biến).
    /// </summary>
    public Vec2 ArrowDirection => Vertices.Count < 2
        ? new Vec2(1, 0)
        : (Vertices[1] - Vertices[0]).Length > 1e-9
            ? (Vertices[1] - Vertices[0]).Normalized()
            : new Vec2(1, 0);

    /// <summary>Hướng ngược lại của hướng về thân dẫn.</summary>
    public static Vec2 HuongDauMutRaNgoai(Vec2 huongVeThanDan)
        => -huongVeThanDan;

    /// <summary>
    /// Điểm bắt đầu nét của đoạn đầu tiên, lùi vào theo mũi tên
    /// (<see cref="DimArrowheadGeometry.DoLuiDuongDan"/>). <c>null</c> khi thiếu đỉnh
    /// hoặc đoạn đầu không đủ dài.
    /// </summary>
    public Vec2? DiemDauNetDan(double coMuiTen)
    {
        if (Vertices.Count < 2) return null;
        double tru = DimArrowheadGeometry.DoLuiDuongDan(ArrowKind, coMuiTen);
        // An arrow kind with no setback draws the line from the first vertex itself.
        if (tru <= 0) return Vertices[0];
        var toi = Vertices[1] - Vertices[0];
        // When the setback reaches or passes the first segment's length, there is no line left to
        // draw, so the result is null instead of a start point past Vertices[1].
        if (toi.Length <= tru) return null;
        return Vertices[0] + toi.Normalized() * tru;
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        foreach (var v in Vertices) yield return v;
    }

    public override bool HitTest(Vec2 world, double tol)
    {
        for (int i = 0; i < Vertices.Count - 1; i++)
        {
            if (CadLine.PointToSegmentDistance(world, Vertices[i], Vertices[i + 1]) <= tol)
                return true;
        }
        // This hit-tests the arrow area as a segment along the first segment, one arrow-size long
        // at scale 1, so it ignores both ArrowSizeMm scaling by the leader scale and the arrow
        // shape.
        if (Vertices.Count >= 2 && CadLine.PointToSegmentDistance(world, Vertices[0], Vertices[0] + ArrowDirection * CoMuiTenHieuLuc(1.0)) <= tol) return true;
        // Trúng văn bản chú thích: gần điểm chèn trong phạm vi cao chữ (hoặc tol).
        if (Vertices.Count > 0 && !string.IsNullOrEmpty(Text))
        {
            // The text is tested as a disc around the insertion point, not its real box, with a
            // radius of at least one text height.
            double tL = Math.Max(tol, TextHeight);
            if (Vec2.Distance(world, TextPosition) <= tL) return true;
        }
        return false;
    }

    public override void Transform(Func<Vec2, Vec2> map)
    {
        for (int i = 0; i < Vertices.Count; i++)
            Vertices[i] = map(Vertices[i]);
    }

    /// <summary>Mọi đỉnh là một grip di dời được.</summary>
    public override IReadOnlyList<Grip> GetGrips()
    {
        var g = new List<Grip>();
        for (int i = 0; i < Vertices.Count; i++)
            g.Add(new Grip(Id, i, Vertices[i], GripKind.Endpoint));
        return g;
    }

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        // An index out of range is ignored, leaving the vertices unchanged.
        if (index >= 0 && index < Vertices.Count)
            Vertices[index] = newWorld;
    }

    public override bool IntersectsRect(Vec2 min, Vec2 max)
    {
        for (int i = 0; i < Vertices.Count - 1; i++)
        {
            if (RectSelection.SegmentIntersectsRect(Vertices[i], Vertices[i + 1], min, max))
                return true;
        }
        // Khung chọn chứa điểm chèn văn bản.
        if (Vertices.Count > 0 && !string.IsNullOrEmpty(Text))
        {
            var p = TextPosition;
            // This is a point-in-rectangle test that expects min ≤ max on both axes.
            if (p.X >= min.X && p.X <= max.X && p.Y >= min.Y && p.Y <= max.Y) return true;
        }
        return false;
    }

    public override bool ContainedInRect(Vec2 min, Vec2 max)
    {
        // A leader with fewer than two vertices has no segment, so it is never fully contained,
        // while the loop alone would return true.
        if (Vertices.Count < 2) return false;
        for (int i = 0; i < Vertices.Count - 1; i++)
        {
            if (!RectSelection.SegmentContainedInRect(Vertices[i], Vertices[i + 1], min, max))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Vertices is copied into a new list so that edits to the clone don't change this leader's
    /// vertices. The clone gets a new Id.
    /// </summary>
    protected override Entity CloneCore() => new CadLeader
    {
        Id = Guid.NewGuid(), LayerId = LayerId, LevelId = LevelId,
        Vertices = Vertices.ToList(), Text = Text, TextHeight = TextHeight, ArrowKind = ArrowKind,
        ArrowSizeMm = ArrowSizeMm,
        GanChuTrai = GanChuTrai, GanChuPhai = GanChuPhai,
        GachChanDongCuoi = GachChanDongCuoi
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        // A source of another entity type is ignored completely, including the base-class fields.
        if (source is not CadLeader srcLeader) return;
        base.ApplyGeometryFrom(source);
        // Vertices is copied rather than shared, so later edits to the source don't move this
        // leader.
        Vertices = srcLeader.Vertices.ToList(); Text = srcLeader.Text; TextHeight = srcLeader.TextHeight;
        ArrowKind = srcLeader.ArrowKind; ArrowSizeMm = srcLeader.ArrowSizeMm;
        GanChuTrai = srcLeader.GanChuTrai; GanChuPhai = srcLeader.GanChuPhai;
        GachChanDongCuoi = srcLeader.GachChanDongCuoi;
    }
}
