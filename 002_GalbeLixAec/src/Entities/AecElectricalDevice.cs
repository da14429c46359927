using System.Text.Json.Serialization;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// Thiết bị điện một điểm: ổ cắm, công tắc, đèn, quạt, điều hoà.
///
/// <para>
/// Thực thể mang công suất, hệ số công suất, số lượng và cao độ lắp. Bảng kê
/// đọc <see cref="ConnectedLoadW"/> của từng thiết bị; thiết bị thuộc một mạch
/// qua <see cref="CircuitId"/>.
/// </para>
///
/// <para>
/// Biểu trưng hai chiều. Ở mặt bằng, ổ cắm là đoạn ngang có chân đứng dưới một
/// cung nửa vòng tròn, công tắc là vòng tròn nhỏ kèm một nét chéo, đèn là vòng
/// tròn có hai đường chéo, quạt là vòng tròn có ba cánh từ tâm, điều hoà là
/// hình chữ nhật dẹt có một đường chéo. Kích thước các nét co giãn theo
/// <see cref="SymbolSizeMm"/>.
/// </para>
/// </summary>
public sealed class AecElectricalDevice : Entity, IHinhTuKhoi
{
    /// <summary>Cao độ ổ cắm âm tường mặc định, tâm so với nền.</summary>
    public const double OutletHeightMm = 300;

    /// <summary>Cao độ công tắc âm tường mặc định, tâm so với nền.</summary>
    public const double SwitchHeightMm = 1200;

    /// <summary>Cao độ tâm lỗ dây điều hoà âm tường mặc định, so với nền.</summary>
    public const double WallAcHeightMm = 2200;

    /// <summary>
    /// Độ rũ mặc định của quạt trần tính từ mặt trần.
    /// </summary>
    public const double CeilingFanDropMm = 300;

    /// <summary>Đường kính biểu trưng mặc định, mm.</summary>
    public const double DefaultSymbolSizeMm = 300;

    /// <summary>Hình khối đại diện của biểu trưng tải điện, hoặc null.</summary>
    public string? KhoiKyHieu { get; set; }
    public double GocKyHieuDeg { get; set; }
    public double TiLeKyHieu { get; set; } = 1;
    public bool KyHieuSoiGuong { get; set; }
    /// <summary>
    /// The angle is stored in degrees and converted to radians here, in the same way as in
    /// Transform.
    /// </summary>
    public CadBlockReference? BanChenHinh()
        => HinhKyHieuKhoi.BanChen(this, KhoiKyHieu, Position, GocKyHieuDeg * Math.PI / 180.0, TiLeKyHieu, KyHieuSoiGuong);

    /// <summary>Vị trí biểu trưng ở mặt bằng, mm. Cũng là toạ độ trong DXF.</summary>
    public Vec2 Position { get; set; }

    /// <summary>Nhãn rút gọn hiển thị kèm biểu trưng, ví dụ "O2" ứng với ổ cắm thứ hai.</summary>
    public string Tag { get; set; } = "";

    /// <summary>Kiểu tải. Quyết định biểu trưng và các mặc định công suất, cao độ lắp.</summary>
    public ElectricalDeviceKind Kind { get; set; }

    /// <summary>
    /// Tên kiểu thiết bị in trong bảng kê. Mặc định "Ổ cắm".
    /// </summary>
    public string StyleName { get; set; } = "Ổ cắm";

    /// <summary>Công suất định mức của một thiết bị, W. Không tính số lượng.</summary>
    public double PowerW { get; set; }

    /// <summary>
    /// Cosφ của thiết bị dùng để tính VA theo W. Chỉ có hiệu lực khi nằm trong
    /// khoảng (0, 1]; ngoài khoảng đó công suất biểu kiến coi bằng công suất
    /// tác dụng.
    /// </summary>
    public double PowerFactor { get; set; } = 0.9;

    /// <summary>Số pha của phụ tải, mặc định 1.</summary>
    public int Phases { get; set; } = 1;

    /// <summary>
    /// Số lượng thiết bị tại điểm này. Tải nối bằng <c>Quantity * PowerW</c>.
    /// </summary>
    public int Quantity { get; set; } = 1;

    /// <summary>
    /// Cao độ lắp, mm, đo theo <see cref="MountReference"/>: từ sàn lên hoặc
    /// từ trần xuống tùy mốc.
    /// </summary>
    public double MountHeightMm { get; set; } = OutletHeightMm;

    /// <summary>
    /// Mốc của <see cref="MountHeightMm"/>. Mặc định là sàn; mỗi kiểu có mốc
    /// mặc định qua <see cref="DefaultMountReference"/>.
    /// </summary>
    public ElectricalMountReference MountReference { get; set; } = ElectricalMountReference.Floor;

    /// <summary>
    /// Kích thước chính của biểu trưng trên mặt bằng, mm. Bán kính biểu trưng
    /// bằng nửa giá trị này, lấy tối thiểu 1 mm trước khi chia đôi.
    /// </summary>
    public double SymbolSizeMm { get; set; } = DefaultSymbolSizeMm;

    /// <summary>Mạch chứa thiết bị; <see cref="Guid.Empty"/> khi chưa gán mạch.</summary>
    public Guid CircuitId { get; set; }

    /// <summary>Công suất định mức nhân số lượng, không âm, dùng để cộng tải mạch.</summary>
    [JsonIgnore]
    public double ConnectedLoadW => Math.Max(0, PowerW) * Math.Max(0, Quantity);

    /// <summary>Công suất biểu kiến, VA, tính từ tải nối và cosφ.</summary>
    [JsonIgnore]
    public double ApparentPowerVa
        => PowerFactor is > 0 and <= 1 ? ConnectedLoadW / PowerFactor : ConnectedLoadW;

    /// <summary>Thiết bị chưa thuộc mạch nào.</summary>
    [JsonIgnore]
    public bool IsOrphan => CircuitId == Guid.Empty;

    /// <summary>Tên hiển thị của kiểu thiết bị.</summary>
    [JsonIgnore]
    public string KindLabel => Kind switch
    {
        ElectricalDeviceKind.Outlet => "Ổ cắm",
        ElectricalDeviceKind.Switch => "Công tắc",
        ElectricalDeviceKind.Light => "Đèn",
        ElectricalDeviceKind.Fan => "Quạt",
        ElectricalDeviceKind.AirConditioner => "Điều hoà",
        _ => "Thiết bị",
    };

    /// <summary>Cao độ lắp kèm mốc, ví dụ "+300", "dưới trần 300" hoặc "ốp trần".</summary>
    [JsonIgnore]
    public string MountLabel => MountReference == ElectricalMountReference.Floor
        ? $"+{MountHeightMm:0}"
        : (MountHeightMm <= 1e-9 ? "ốp trần" : $"dưới trần {MountHeightMm:0}");

    /// <summary>
    /// Điểm phía trên biểu trưng để đặt nhãn, cách tâm ba phần tư kích thước biểu trưng.
    /// </summary>
    [JsonIgnore]
    public Vec2 LabelAnchor => Position + new Vec2(0, Math.Max(1, SymbolSizeMm) * 0.75);

    /// <summary>Bán kính biểu trưng, mm.</summary>
    private double BanKinh => Math.Max(1, SymbolSizeMm) / 2;

    /// <summary>
    /// Cao độ lắp mặc định theo kiểu: ổ cắm và quạt 300, công tắc 1200,
    /// điều hoà 2200, đèn ốp trần 0.
    /// </summary>
    public static double DefaultMountHeightMm(ElectricalDeviceKind kind) => kind switch
    {
        ElectricalDeviceKind.Outlet => OutletHeightMm,
        ElectricalDeviceKind.Switch => SwitchHeightMm,
        ElectricalDeviceKind.AirConditioner => WallAcHeightMm,
        ElectricalDeviceKind.Fan => OutletHeightMm,
        ElectricalDeviceKind.Light => 0,
        _ => OutletHeightMm,
    };

    /// <summary>
    /// Mốc chiều cao mặc định theo kiểu: quạt và đèn tính từ trần, còn lại
    /// tính từ sàn.
    /// </summary>
    public static ElectricalMountReference DefaultMountReference(ElectricalDeviceKind kind)
        => kind is ElectricalDeviceKind.Fan or ElectricalDeviceKind.Light
            ? ElectricalMountReference.Ceiling
            : ElectricalMountReference.Floor;

    /// <summary>
    /// Công suất định mức mặc định theo kiểu, để người dùng sửa.
    /// </summary>
    public static double DefaultPowerW(ElectricalDeviceKind kind) => kind switch
    {
        ElectricalDeviceKind.Outlet => 300,
        ElectricalDeviceKind.Switch => 0,
        ElectricalDeviceKind.Light => 18,
        ElectricalDeviceKind.Fan => 75,
        ElectricalDeviceKind.AirConditioner => 900,
        _ => 0,
    };

    /// <summary>Cosφ mặc định theo kiểu.</summary>
    public static double DefaultPowerFactor(ElectricalDeviceKind kind) => kind switch
    {
        ElectricalDeviceKind.Outlet => 0.85,
        ElectricalDeviceKind.Switch => 1.0,
        ElectricalDeviceKind.Light => 0.9,
        ElectricalDeviceKind.Fan => 0.8,
        ElectricalDeviceKind.AirConditioner => 0.85,
        _ => 0.9,
    };

    /// <summary>
    /// Gán lại toàn bộ giá trị mặc định theo kiểu mới. Người gọi vẫn có thể
    /// chỉnh từng trường sau đó.
    /// </summary>
    public void ApplyKindDefaults(ElectricalDeviceKind kind)
    {
        // Quantity, Phases, Tag, SymbolSizeMm and CircuitId are left as they were; only the
        // kind-dependent values are reset.
        Kind = kind;
        PowerW = DefaultPowerW(kind);
        PowerFactor = DefaultPowerFactor(kind);
        MountHeightMm = DefaultMountHeightMm(kind);
        // The reference must change together with the height. A ceiling light keeps 0, which
        // MountLabel shows as flush with the ceiling, not as +0.
        MountReference = DefaultMountReference(kind);
        StyleName = DefaultStyleName(kind);
    }

    /// <summary>
    /// Tên mặc định theo kiểu, dùng khi dựng lần đầu hoặc khi đổi kiểu.
    /// </summary>
    public static string DefaultStyleName(ElectricalDeviceKind kind) => kind switch
    {
        ElectricalDeviceKind.Outlet => "Ổ cắm",
        ElectricalDeviceKind.Switch => "Công tắc",
        ElectricalDeviceKind.Light => "Đèn",
        ElectricalDeviceKind.Fan => "Quạt",
        ElectricalDeviceKind.AirConditioner => "Điều hoà",
        _ => "Thiết bị điện",
    };

    /// <summary>Các đoạn thẳng của biểu trưng ở mặt bằng.</summary>
    public IEnumerable<(Vec2 A, Vec2 B)> GetPlanSegments()
    {
        // BanKinh clamps the size to at least 1 mm, so r is never below 0.5 mm even for a zero or
        // negative size; 300 gives r = 150.
        double r = BanKinh;
        var p = Position;

        switch (Kind)
        {
            case ElectricalDeviceKind.Outlet:
            {
                // Đoạn ngang qua tâm và chân đứng hướng xuống.
                yield return (p + new Vec2(-r, 0), p + new Vec2(r, 0));
                // The stem is 1.4 r long, 210 mm when r = 150. It points downward, opposite the
                // half arc that spans 0 to π above the centre.
                yield return (p, p + new Vec2(0, -r * 1.4));
                break;
            }
            case ElectricalDeviceKind.Switch:
            {
                // Nét chéo lên phải từ tâm, đi cùng vòng tròn nhỏ.
                yield return (p, p + new Vec2(r * 1.3, r * 1.3));
                break;
            }
            case ElectricalDeviceKind.Light:
            {
                // Hai đường chéo, mỗi đoạn có trung điểm đúng ở tâm.
                double rc = r * 0.7071;
                yield return (p + new Vec2(-rc, -rc), p + new Vec2(rc, rc));
                yield return (p + new Vec2(-rc, rc), p + new Vec2(rc, -rc));
                break;
            }
            case ElectricalDeviceKind.Fan:
            {
                // Ba cánh từ tâm, cách đều nhau.
                for (int n = 0; n < 3; n++)
                {
                    // The blades lie at 0°, 120° and 240°, each ending on the circle of radius r.
                    double ang = n * (2 * Math.PI / 3);
                    yield return (p, p + new Vec2(Math.Cos(ang), Math.Sin(ang)) * r);
                }
                break;
            }
            case ElectricalDeviceKind.AirConditioner:
            {
                // Hình chữ nhật dẹt, nửa rộng r, nửa cao 0.5 r.
                var a = new Vec2(p.X - r, p.Y - r * 0.5);
                var b = new Vec2(p.X + r, p.Y - r * 0.5);
                var c = new Vec2(p.X + r, p.Y + r * 0.5);
                var d = new Vec2(p.X - r, p.Y + r * 0.5);
                // The four edges run a→b→c→d→a so the outline closes.
                yield return (a, b);
                yield return (b, c);
                yield return (c, d);
                yield return (d, a);
                // Một đường chéo qua tâm.
                yield return (a, c);
                break;
            }
            default:
            {
                // Hình vuông tham chiếu khi kiểu chưa có biểu trưng riêng.
                var a = new Vec2(p.X - r, p.Y - r);
                var b = new Vec2(p.X + r, p.Y - r);
                var c = new Vec2(p.X + r, p.Y + r);
                var d = new Vec2(p.X - r, p.Y + r);
                yield return (a, b);
                yield return (b, c);
                yield return (c, d);
                yield return (d, a);
                break;
            }
        }
    }

    /// <summary>Các đường tròn của biểu trưng ở mặt bằng.</summary>
    public IEnumerable<(Vec2 Center, double Radius)> GetPlanCircles()
    {
        double r = BanKinh;
        switch (Kind)
        {
            // The switch circle is 0.35 r. Light and fan share one full circle of radius r, and
            // other kinds add no circle.
            case ElectricalDeviceKind.Switch: yield return (Position, r * 0.35); break;
            case ElectricalDeviceKind.Light:
            case ElectricalDeviceKind.Fan: yield return (Position, r); break;
        }
    }

    /// <summary>Các cung tròn của biểu trưng ở mặt bằng.</summary>
    public IEnumerable<(Vec2 Center, double Radius, double StartAngle, double EndAngle)> GetPlanArcs()
    {
        double r = BanKinh;
        switch (Kind)
        {
            // Only the outlet has an arc, the upper half from 0 to π radians.
            case ElectricalDeviceKind.Outlet: yield return (Position, r, 0, Math.PI); break;
        }
    }

    /// <inheritdoc />
    public override IEnumerable<Vec2> GetSnapPoints()
    {
        // The centre is the only snap point, matching the single grip.
        yield return Position;
    }

    /// <inheritdoc />
    public override bool HitTest(Vec2 world, double tol) =>
        Vec2.Distance(world, Position) <= BanKinh + tol;

    /// <inheritdoc />
    public override void Transform(Func<Vec2, Vec2> map)
    {
        // Without a symbol block only the position is mapped; angle, scale, mirror flag and symbol
        // size stay unchanged.
        if (!HinhKyHieuKhoi.Co(KhoiKyHieu)) { Position = map(Position); return; }
        // The helper takes the angle in radians while GocKyHieuDeg is stored in degrees, so the
        // returned angle is converted back before being stored.
        var (goc, gg, tr, sg) = HinhKyHieuKhoi.BienHinh(Position, GocKyHieuDeg * Math.PI / 180.0, TiLeKyHieu, KyHieuSoiGuong, map);
        // The symbol size follows the ratio of new to old block scale, so a transform that doubles
        // the scale doubles SymbolSizeMm, e.g. 300 becomes 600. Abs keeps the size positive when
        // the scale turns negative, and the guard skips the division when the old scale is zero.
        if (Math.Abs(TiLeKyHieu) > 1e-12) SymbolSizeMm *= Math.Abs(tr / TiLeKyHieu);
        Position = goc; GocKyHieuDeg = gg * 180.0 / Math.PI; TiLeKyHieu = tr; KyHieuSoiGuong = sg;
    }

    /// <inheritdoc />
    public override bool TryGetBounds(out Vec2 min, out Vec2 max)
    {
        if (!HinhKyHieuKhoi.Co(KhoiKyHieu))
            return base.TryGetBounds(out min, out max);
        // With a block, the bounds are a square of side 2 × BanKinh around Position, e.g.
        // SymbolSizeMm 300 gives a 300 × 300 box.
        var nua = new Vec2(BanKinh, BanKinh); min = Position - nua; max = Position + nua;
        return true;
    }

    /// <inheritdoc />
    protected override Entity CloneCore() => new AecElectricalDevice
    {
        Id = Guid.NewGuid(),
        LayerId = LayerId,
        LevelId = LevelId,
        Position = Position,
        Kind = Kind,
        Tag = Tag,
        StyleName = StyleName,
        PowerW = PowerW,
        PowerFactor = PowerFactor,
        Phases = Phases,
        Quantity = Quantity,
        MountHeightMm = MountHeightMm,
        MountReference = MountReference,
        SymbolSizeMm = SymbolSizeMm,
        KhoiKyHieu = KhoiKyHieu,
        GocKyHieuDeg = GocKyHieuDeg,
        TiLeKyHieu = TiLeKyHieu,
        KyHieuSoiGuong = KyHieuSoiGuong,
        CircuitId = CircuitId,
    };

    /// <inheritdoc />
    public override void ApplyGeometryFrom(Entity source)
    {
        // A source of another type is ignored before the base call, so neither the base state nor
        // this device's fields change.
        if (source is not AecElectricalDevice device)
            return;

        // Base state is copied first, then every device field, including the circuit, so the
        // target joins the source's circuit.
        base.ApplyGeometryFrom(source);
        Position = device.Position;
        Kind = device.Kind;
        Tag = device.Tag;
        StyleName = device.StyleName;
        PowerW = device.PowerW;
        PowerFactor = device.PowerFactor;
        Phases = device.Phases;
        Quantity = device.Quantity;
        MountHeightMm = device.MountHeightMm;
        MountReference = device.MountReference;
        SymbolSizeMm = device.SymbolSizeMm;
        KhoiKyHieu = device.KhoiKyHieu;
        GocKyHieuDeg = device.GocKyHieuDeg;
        TiLeKyHieu = device.TiLeKyHieu;
        KyHieuSoiGuong = device.KyHieuSoiGuong;
        CircuitId = device.CircuitId;
    }

    /// <inheritdoc />
    public override IReadOnlyList<Grip> GetGrips() =>
        [
            new Grip(Id, 0, Position, GripKind.Endpoint),
        ];

    /// <inheritdoc />
    public override void MoveGrip(int index, Vec2 newWorld)
    {
        // There is only grip 0; any other index is ignored.
        if (index == 0)
            Position = newWorld;
    }
}
