using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// Thiết bị vệ sinh (bồn rửa, xí bệt, tiểu...) đặt trên mặt bằng, tách khỏi mặt bằng nội thất
/// <see cref="AecFurniture"/>. Hướng <see cref="RotationDeg"/> dùng trực tiếp cho
/// hình vẽ và Gizmo.
/// </summary>
public sealed class AecPlumbingFixture : Entity, IHinhTuKhoi
{
    /// <summary>
    /// This is the default set per kind: width, depth, mount height, supply diameter and drain
    /// diameter, in mm. A mount height of 0 means floor standing. A supply of 0 means drains take
    /// no supply.
    /// </summary>
    private static BoMacDinh MacDinh(PlumbingFixtureKind kind)
    {
        return kind switch
        {
            PlumbingFixtureKind.Lavatory => new BoMacDinh(600, 450, 800, 20, 42),
            PlumbingFixtureKind.WaterCloset => new BoMacDinh(400, 700, 0, 20, 110),
            PlumbingFixtureKind.Urinal => new BoMacDinh(400, 350, 600, 20, 60),
            PlumbingFixtureKind.FloorDrain => new BoMacDinh(150, 150, 0, 0, 60),
            PlumbingFixtureKind.WashingMachine => new BoMacDinh(600, 600, 0, 20, 60),
            PlumbingFixtureKind.RoofDrain => new BoMacDinh(250, 250, 0, 0, 90),
            _ => new BoMacDinh(600, 600, 0, 20, 60),
        };
    }

    // ------------------------------------------------------------ hình khối
    /// <summary>Vị trí đặt (gốc khung thế giới).</summary>
    public Vec2 Position { get; set; }

    public PlumbingFixtureKind Kind { get; set; }
    /// <summary>
    /// Pipe links and Tag are copied as they are, so a clone still references the same pipes.
    /// </summary>
    public string Tag { get; set; } = "";
    public string StyleName { get; set; } = "Chậu rửa";
    public double WidthMm { get; set; } = 600;
    public double DepthMm { get; set; } = 450;
    /// <summary>Hướng (độ), cập nhật theo Transform.</summary>
    public double RotationDeg { get; set; }
    /// <summary>Cao độ lắp thiết bị phía trên FFL phòng (mm). Chỉ hiển thị thông tin.</summary>
    public double MountHeightMm { get; set; } = 800;
    /// <summary>Đường kính ống cấp nước sạch trên mặt bằng.</summary>
    public double SupplyDiameterMm { get; set; } = 20;
    /// <summary>Đường kính ống thoát nước thải/sinh hoạt trên mặt bằng.</summary>
    public double DrainDiameterMm { get; set; } = 42;
    /// <summary>Số lượng thiết bị giống nhau mà ký hiệu đại diện.</summary>
    public int Quantity { get; set; } = 1;
    public Guid SupplyPipeId { get; set; }
    public Guid DrainPipeId { get; set; }

    // ---------------------------------------------------- hình thật từ khối CAD
    /// <summary>
    /// Khối ký hiệu CAD chọn khi đặt bằng "Khối ký hiệu CAD". Khi có,
    /// dùng khối đó để chèn hình; khi null, dùng biểu diễn nguyên thủy theo loại.
    /// </summary>
    public string? KhoiKyHieu { get; set; }
    /// <summary>
    /// The symbol scale is used to rescale WidthMm and DepthMm on transform. Zero disables that
    /// rescaling.
    /// </summary>
    public double TiLeKyHieu { get; set; } = 1.0;
    /// <summary>Khối ký hiệu bị lật gương (xem
    /// <see cref="AecFurniture.KyHieuSoiGuong"/>).</summary>
    public bool KyHieuSoiGuong { get; set; }

    public GalbeLix.Core.Entities.CadBlockReference? BanChenHinh()
        => HinhKyHieuKhoi.BanChen(this, KhoiKyHieu, Position, GocRad, TiLeKyHieu, KyHieuSoiGuong);

    // ----------------- nhãn kỹ thuật chỉ hiển thị (không đổi hình khi sửa)
    [JsonIgnore]
    public bool NeedsSupply => Kind is not (PlumbingFixtureKind.FloorDrain
        or PlumbingFixtureKind.RoofDrain) && SupplyDiameterMm > 1e-9;

    [JsonIgnore]
    public bool NeedsDrain => true; // Mọi loại đều cần điểm kết nối thoát.

    /// <summary>Thiết bị có nhu cầu nước cấp nhưng chưa nối ống cấp.</summary>
    [JsonIgnore]
    public bool MissingSupply => NeedsSupply && SupplyPipeId == Guid.Empty;

    /// <summary>Thiết bị chưa nối ống thoát.</summary>
    [JsonIgnore]
    public bool MissingDrain => NeedsDrain && DrainPipeId == Guid.Empty;

    [JsonIgnore]
    public string KindLabel => Kind switch
    {
        PlumbingFixtureKind.Lavatory => "Chậu rửa",
        PlumbingFixtureKind.WaterCloset => "Xí bệt",
        PlumbingFixtureKind.Urinal => "Tiểu",
        PlumbingFixtureKind.FloorDrain => "Phễu thu sàn",
        PlumbingFixtureKind.WashingMachine => "Máy giặt",
        PlumbingFixtureKind.RoofDrain => "Phễu thu mái",
        _ => "Thiết bị vệ sinh",
    };

    /// <summary>
    /// Any height at or below 1e-9, negatives included, shows as floor standing.
    /// </summary>
    [JsonIgnore]
    public string MountLabel => MountHeightMm <= 1e-9 ? "đặt sàn" : $"+{MountHeightMm:0}";

    [JsonIgnore]
    public string StubLabel => NeedsSupply
        ? $"cấp D{SupplyDiameterMm:0} / thoát D{DrainDiameterMm:0}"
        : $"thoát D{DrainDiameterMm:0}";

    /// <summary>
    /// The label sits above the centre by 0.62 of the larger of width and depth, and this offset
    /// does not rotate. For 600×450 it lands 372 mm up in world Y.
    /// </summary>
    [JsonIgnore]
    public Vec2 LabelAnchor => Position
        + new Vec2(0, Math.Max(Math.Max(1, WidthMm), Math.Max(1, DepthMm)) * 0.62);

    /// <summary>Kích thước mặc định theo loại thiết bị.</summary>
    public static double DefaultWidthMm(PlumbingFixtureKind kind) => MacDinh(kind).WidthMm;
    public static double DefaultDepthMm(PlumbingFixtureKind kind) => MacDinh(kind).DepthMm;
    /// <summary>Cao độ lắp đặt mặc định theo loại — Chậu rửa (lavabo) lắp ~0,8 m; Tiểu treo ~0,6 m; Xí lắp sàn.</summary>
    public static double DefaultMountHeightMm(PlumbingFixtureKind kind) => MacDinh(kind).MountHeightMm;

    /// <summary>Đường kính nối nước mặc định theo loại — Chậu rửa/Xí/Tiểu/Máy giặt: DN20; phễu thu: không cấp.</summary>
    public static double DefaultSupplyDiameterMm(PlumbingFixtureKind kind) => MacDinh(kind).SupplyMm;

    /// <summary>Đường kính ống thoát mặc định theo loại thiết bị.</summary>
    public static double DefaultDrainDiameterMm(PlumbingFixtureKind kind) => MacDinh(kind).DrainMm;

    /// <summary>Tên kiểu thiết bị mặc định theo loại.</summary>
    public static string DefaultStyleName(PlumbingFixtureKind kind) => kind switch
    {
        PlumbingFixtureKind.Lavatory => "Chậu rửa",
        PlumbingFixtureKind.WaterCloset => "Xí bệt",
        PlumbingFixtureKind.Urinal => "Tiểu treo",
        PlumbingFixtureKind.FloorDrain => "Phễu thu sàn",
        PlumbingFixtureKind.WashingMachine => "Máy giặt",
        PlumbingFixtureKind.RoofDrain => "Phễu thu mái",
        _ => "Thiết bị vệ sinh",
    };

    /// <summary>Áp dụng bộ số mặc định theo loại thiết bị (giữ nguyên Tag/Position/RotationDeg).</summary>
    public void ApplyKindDefaults(PlumbingFixtureKind kind)
    {
        // Only the kind-driven values are overwritten here. Tag, position, rotation, quantity, the
        // symbol block and pipe links stay as they were.
        var (w, d, mount, supply, drain) = MacDinh(kind);
        Kind = kind;
        WidthMm = w;
        DepthMm = d;
        MountHeightMm = mount;
        SupplyDiameterMm = supply;
        DrainDiameterMm = drain;
        StyleName = DefaultStyleName(kind);
    }

    // ------------------------------------------------------- hình học mặt bằng
    private double GocRad => RotationDeg * Math.PI / 180.0;

    /// <summary>
    /// Sizes are clamped to at least 1 mm, so a zero or negative width still gives a nonzero box.
    /// Drawing, hit testing and corners all go through this clamp.
    /// </summary>
    private double NuaRong => Math.Max(1, WidthMm) / 2;

    private double NuaSau => Math.Max(1, DepthMm) / 2;

    /// <summary>
    /// Local offsets are rotated about Position into world space. Local +Y is the back of the
    /// fixture, where the tank, rim and lid lines are drawn.
    /// </summary>
    private Vec2 Diem(double x, double y) => Position + new Vec2(x, y).Rotate(GocRad);

    /// <summary>Đường viền 4 cạnh khung WidthMm × DepthMm, đồng thuận Gizmo/Select/Move.</summary>
    public IReadOnlyList<Vec2> GetPlanCorners()
    {
        var hw = NuaRong;
        var hd = NuaSau;
        return new[] { Diem(-hw, -hd), Diem(hw, -hd), Diem(hw, hd), Diem(-hw, hd) };
    }

    /// <summary>
    /// Hình ký hiệu mỗi loại (đơn giản 2D) bám sát kích thước <see cref="WidthMm"/>×<see cref="DepthMm"/>.
    /// </summary>
    public IEnumerable<(Vec2 A, Vec2 B)> GetPlanSegments()
    {
        var hw = NuaRong;
        var hd = NuaSau;
        switch (Kind)
        {
            case PlumbingFixtureKind.Lavatory:
                // khung + vạch mép bồn (phía trên, dài 45% nửa chiều sâu)
                foreach (var b in Khung(hw, hd)) yield return b;
                yield return (Diem(0, hd), Diem(0, hd - hd * 0.45));
                break;
            case PlumbingFixtureKind.WaterCloset:
            {
                // két nước phía sau (khung chữ nhật) + hai cạnh thân bồn cầu
                var tank = hd * 2 * 0.28;
                // The tank takes 28% of the full depth. For depth 700, hd is 350, tank is 196 and
                // the tank front sits at local y 154.
                var tankY = hd - tank; // mép trước két nước
                var hwTank = hw * 0.9;
                // két nước (phía sau, phía +hd)
                yield return (Diem(-hwTank, hd), Diem(hwTank, hd)); // mép sau két
                yield return (Diem(hwTank, hd), Diem(hwTank, tankY));
                yield return (Diem(hwTank, tankY), Diem(-hwTank, tankY)); // mép trước két
                yield return (Diem(-hwTank, tankY), Diem(-hwTank, hd));
                // hai cạnh thân bồn cầu nối từ tâm cung đến két
                var r = hw * 0.85;
                // The bowl arc's centre is one radius in from the front edge. The side lines run
                // from there back to the tank front.
                var bowlCy = -hd + r;
                yield return (Diem(-r, bowlCy), Diem(-r, tankY));
                yield return (Diem(r, bowlCy), Diem(r, tankY));
                break;
            }
            case PlumbingFixtureKind.Urinal:
            {
                // vạch ngang phía sau + hai cạnh trái/phải
                var cy = hw;
                // The urinal uses half the width as the radius, so the base centre is hw from the
                // front edge. For 400×350 this is -175+200=25, so the sides slant slightly.
                var baseY = -hd + cy;
                yield return (Diem(-hw, hd), Diem(hw, hd));
                yield return (Diem(-hw, hd), Diem(-cy, baseY));
                yield return (Diem(hw, hd), Diem(cy, baseY));
                break;
            }
            case PlumbingFixtureKind.FloorDrain:
            {
                // Phễu thu sàn: khung đóng + đường chéo chữ X cắt giữa.
                foreach (var b in Khung(hw, hd)) yield return b;
                yield return (Diem(-hw, -hd), Diem(hw, hd));
                yield return (Diem(-hw, hd), Diem(hw, -hd));
                break;
            }
            case PlumbingFixtureKind.RoofDrain:
            {
                // Phễu thu mái: khung + chữ thập.
                foreach (var b in Khung(hw, hd)) yield return b;
                yield return (Diem(-hw, 0), Diem(hw, 0));
                yield return (Diem(0, -hd), Diem(0, hd));
                break;
            }
            case PlumbingFixtureKind.WashingMachine:
            {
                // Khung + vạch nắp phía trên.
                foreach (var b in Khung(hw, hd)) yield return b;
                // The lid line sits 18% of the full depth in from the back. For depth 600 that is
                // local y 192.
                yield return (Diem(-hw, hd - hd * 2 * 0.18), Diem(hw, hd - hd * 2 * 0.18));
                break;
            }
            default:
                foreach (var b in Khung(hw, hd)) yield return b;
                yield return (Diem(-hw, -hd), Diem(hw, hd));
                break;
        }
    }

    private IEnumerable<(Vec2 A, Vec2 B)> Khung(double hw, double hd)
    {
        // Khung chữ nhật bao WidthMm × DepthMm.
        var a = Diem(-hw, -hd); var b = Diem(hw, -hd); var c = Diem(hw, hd); var d = Diem(-hw, hd);
        yield return (a, b); yield return (b, c); yield return (c, d); yield return (d, a);
    }

    /// <summary>Vòng tròn (chậu rửa, máy giặt, phễu thu).</summary>
    public IEnumerable<(Vec2 Center, double Radius)> GetPlanCircles()
    {
        var hw = NuaRong;
        var hd = NuaSau;
        switch (Kind)
        {
            case PlumbingFixtureKind.Lavatory:
                // The basin circle is shifted toward the front by 12% of the half depth. Its
                // radius is 0.62 of the smaller half size, which is 139.5 for 600×450.
                yield return (Diem(0, -hd * 0.12), Math.Min(hw, hd) * 0.62);
                break;
            case PlumbingFixtureKind.WashingMachine:
                yield return (Position, Math.Min(hw, hd) * 0.55);
                break;
            case PlumbingFixtureKind.FloorDrain:
            case PlumbingFixtureKind.RoofDrain:
                yield return (Position, Math.Min(hw, hd) * 0.42);
                break;
        }
    }

    /// <summary>Cung tròn (xí, tiểu): nửa vòng phía trước.</summary>
    public IEnumerable<(Vec2 Center, double Radius, double Start, double End)> GetPlanArcs()
    {
        var hw = NuaRong;
        var hd = NuaSau;
        switch (Kind)
        {
            case PlumbingFixtureKind.WaterCloset:
            {
                // nửa vòng thân bồn cầu phía trước
                var r = hw * 0.85;
                // The arc starts at PI plus the rotation and ends at PI. These angles are passed
                // to the renderer as they stand, so any change in convention must match its arc
                // sweep.
                yield return (Diem(0, -hd + r), r, Math.PI + GocRad, Math.PI);
                break;
            }
            case PlumbingFixtureKind.Urinal:
            {
                var r = hw;
                yield return (Diem(0, -hd + r), r, Math.PI + GocRad, Math.PI);
                break;
            }
        }
    }

    // ------------------------------------------------------- bắt điểm / chạm
    public override IEnumerable<Vec2> GetSnapPoints()
    {
        yield return Position;
        foreach (var c in GetPlanCorners()) yield return c;
    }

    public override bool HitTest(Vec2 world, double tol)
    {
        // The point is brought into the fixture's local frame, so the test is an oriented
        // rectangle padded by tol on each side.
        var local = (world - Position).Rotate(-GocRad);
        return Math.Abs(local.X) <= NuaRong + tol && Math.Abs(local.Y) <= NuaSau + tol;
    }

    // ------------------------------------------------------- biến đổi
    public override void Transform(Func<Vec2, Vec2> map)
    {
        // Khi có khối CAD (xem HinhKyHieuKhoi): biến hình theo khối và
        // co giãn kích thước theo tỉ lệ mới.
        if (HinhKyHieuKhoi.Co(KhoiKyHieu))
        {
            var (pos, goc, tile, sg) = HinhKyHieuKhoi.BienHinh(Position, GocRad, TiLeKyHieu, KyHieuSoiGuong, map);
            // Width and depth scale by the ratio of new to old symbol scale, so the plan box keeps
            // matching the block. The zero guard skips the division, leaving sizes unchanged when
            // the old scale is 0.
            if (Math.Abs(TiLeKyHieu) > 1e-12)
            {
                var ratio = Math.Abs(tile / TiLeKyHieu);
                WidthMm *= ratio;
                DepthMm *= ratio;
            }
            Position = pos;
            RotationDeg = goc * 180.0 / Math.PI;
            TiLeKyHieu = tile;
            KyHieuSoiGuong = sg;
            return;
        }

        // The heading is recovered by mapping a unit vector along the current direction. This
        // covers rotation, translation and mirroring through the same map call as the position.
        var p0 = Position;
        var p1 = p0 + new Vec2(1, 0).Rotate(GocRad);
        Position = map(p0);
        var d = map(p1) - Position;
        // A map that collapses the unit vector, such as a zero scale, gives no direction. The old
        // rotation is kept and only the position moves.
        if (d.Length < 1e-12) return;
        var ang = Math.Atan2(d.Y, d.X) * 180.0 / Math.PI;
        // The comparison avoids rewriting RotationDeg with an equal value that differs only by
        // float noise. Atan2 returns degrees in (-180, 180], so a heading of 270 comes back as
        // -90.
        if (Math.Abs(ang - RotationDeg) > 1e-9) RotationDeg = ang;
    }

    // ------------------------------------------------------- grip / undo / clone
    protected override Entity CloneCore() => new AecPlumbingFixture
    {
        Id = Guid.NewGuid(), LayerId = LayerId, LevelId = LevelId,
        Position = Position, Kind = Kind, Tag = Tag, StyleName = StyleName,
        WidthMm = WidthMm, DepthMm = DepthMm, RotationDeg = RotationDeg,
        MountHeightMm = MountHeightMm, SupplyDiameterMm = SupplyDiameterMm,
        DrainDiameterMm = DrainDiameterMm,
        Quantity = Quantity,
        KhoiKyHieu = KhoiKyHieu, TiLeKyHieu = TiLeKyHieu,
        KyHieuSoiGuong = KyHieuSoiGuong,
        SupplyPipeId = SupplyPipeId, DrainPipeId = DrainPipeId,
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        // A source of any other type is ignored silently, and the base state is not copied either.
        if (source is not AecPlumbingFixture f) return;
        base.ApplyGeometryFrom(source);
        Position = f.Position; Kind = f.Kind; Tag = f.Tag; StyleName = f.StyleName;
        WidthMm = f.WidthMm; DepthMm = f.DepthMm; RotationDeg = f.RotationDeg;
        MountHeightMm = f.MountHeightMm; SupplyDiameterMm = f.SupplyDiameterMm;
        DrainDiameterMm = f.DrainDiameterMm;
        Quantity = f.Quantity;
        KhoiKyHieu = f.KhoiKyHieu; TiLeKyHieu = f.TiLeKyHieu;
        KyHieuSoiGuong = f.KyHieuSoiGuong;
        SupplyPipeId = f.SupplyPipeId; DrainPipeId = f.DrainPipeId;
    }

    public override IReadOnlyList<Grip> GetGrips() => new[]
    {
        new Grip(Id, 0, Position, GripKind.Endpoint)
    };

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        // There is only grip 0, at the insertion point. Other indices are ignored.
        if (index == 0) Position = newWorld;
    }

    private readonly record struct BoMacDinh(
        double WidthMm,
        double DepthMm,
        double MountHeightMm,
        double SupplyMm,
        double DrainMm);
}
