using System.Text.Json.Serialization;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>
/// Bản chèn khối (INSERT): tên khối, điểm chèn, góc xoay, tỉ lệ X (độ lớn) với cờ soi gương cho dấu X,
/// tỉ lệ Y/Z tương đối theo X; giá trị thuộc tính, ghi đè thuộc tính và giá trị tham số khối động.
/// Toạ độ khối (gốc = điểm cơ sở của định nghĩa) sang bản vẽ: Insertion + R(RotationRad)·(±Scale·x, ScaleY·y).
/// </summary>
public sealed class CadBlockReference : Entity
{
    public string BlockName { get; set; } = "";
    public Vec2 Insertion { get; set; }
    public double RotationRad { get; set; }
    /// <summary>Độ lớn tỉ lệ X.</summary>
    public double Scale { get; set; } = 1.0;
    /// <summary>Tỉ lệ Y so với độ lớn tỉ lệ X.</summary>
    public double TiLeY { get; set; } = 1.0;
    /// <summary>Tỉ lệ Z so với độ lớn tỉ lệ X.</summary>
    public double TiLeZ { get; set; } = 1.0;
    /// <summary>Soi gương: tỉ lệ X mang dấu âm.</summary>
    public bool SoiGuong { get; set; }

    public Dictionary<string, string> AttributeValues { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, AttributeOverride> AttributeOverrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> ParameterValues { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Tỉ lệ X có dấu (âm khi soi gương).</summary>
    [JsonIgnore]
    public double TiLeXCoDau => SoiGuong ? -Scale : Scale;

    /// <summary>Đặt tỉ lệ X có dấu; tỉ lệ Y, Z tuyệt đối giữ nguyên.</summary>
    [JsonIgnore]
    public double ScaleX
    {
        get => TiLeXCoDau;
        set
        {
            double y = ScaleY, z = ScaleZ;
            Scale = Math.Abs(value);
            SoiGuong = value < 0;
            if (Scale > 1e-12) { TiLeY = y / Scale; TiLeZ = z / Scale; }
        }
    }

    /// <summary>Tỉ lệ Y tuyệt đối.</summary>
    [JsonIgnore]
    public double ScaleY
    {
        get => Scale * TiLeY;
        set { if (Scale > 1e-12) TiLeY = value / Scale; }
    }

    /// <summary>Tỉ lệ Z tuyệt đối.</summary>
    [JsonIgnore]
    public double ScaleZ
    {
        get => Scale * TiLeZ;
        set { if (Scale > 1e-12) TiLeZ = value / Scale; }
    }

    /// <summary>Phần tuyến tính của phép chèn (không gồm dời).</summary>
    private Vec2 Tuyen(Vec2 v) => new Vec2(TiLeXCoDau * v.X, ScaleY * v.Y).Rotate(RotationRad);

    /// <summary>Toạ độ khối → toạ độ bản vẽ.</summary>
    public Vec2 RaToaDoBanVe(Vec2 p) => Insertion + Tuyen(p);

    /// <summary>Toạ độ bản vẽ → toạ độ khối (tỉ lệ bằng 0 trên một trục thì trục đó về 0).</summary>
    public Vec2 VeHeToaDoKhoi(Vec2 world)
    {
        var d = (world - Insertion).Rotate(-RotationRad);
        double sx = TiLeXCoDau, sy = ScaleY;
        return new Vec2(Math.Abs(sx) > 1e-12 ? d.X / sx : 0, Math.Abs(sy) > 1e-12 ? d.Y / sy : 0);
    }

    /// <summary>Phép biến hình của bản chèn, để truyền cho <see cref="Entity.Transform"/>.</summary>
    [JsonIgnore]
    public Func<Vec2, Vec2> BienHinh => RaToaDoBanVe;

    /// <summary>
    /// Thuộc tính của bản chèn này dựng từ định nghĩa: giá trị riêng (nếu có) và các ghi đè; vẫn ở toạ độ khối.
    /// </summary>
    public CadAttributeDef ThuocTinhTheoBanChen(CadAttributeDef def)
    {
        var a = (CadAttributeDef)def.CloneEntity();
        a.LaGiaTriBanChen = true;
        if (!def.Constant && AttributeValues.TryGetValue(def.Tag, out var giaTri)) a.DefaultValue = giaTri;
        if (AttributeOverrides.TryGetValue(def.Tag, out var gd))
        {
            a.Position = gd.Position ?? a.Position;
            a.Height = gd.Height ?? a.Height;
            a.RotationDeg = gd.RotationDeg ?? a.RotationDeg;
            a.Justify = gd.Justify ?? a.Justify;
            a.VerticalJustify = gd.VerticalJustify ?? a.VerticalJustify;
            a.StyleName = gd.StyleName ?? a.StyleName;
            a.WidthFactor = gd.WidthFactor ?? a.WidthFactor;
            a.Mirror = gd.Mirror ?? a.Mirror;
            a.Invisible = gd.Invisible ?? a.Invisible;
            a.LayerId = gd.LayerId ?? a.LayerId;
            a.ColorIndex = gd.ColorIndex ?? a.ColorIndex;
        }
        return a;
    }

    /// <summary>
    /// Sau khi <paramref name="vat"/> đã được <see cref="Entity.Transform"/> theo bản chèn: chữ (TEXT/MTEXT, thuộc tính)
    /// nhận thêm góc xoay và tỉ lệ của bản chèn. Bản chèn soi gương: <paramref name="lat"/> (MIRRTEXT) thì chữ lật
    /// theo, không thì chữ giữ chiều đọc và đổi căn trái/phải để nằm đúng phía.
    /// <paramref name="preview"/> và <paramref name="trongTamThamChieu"/> không đổi cách tính.
    /// </summary>
    public void DuaChuTheoBanChen(Entity vat, bool lat = false, bool preview = true, bool trongTamThamChieu = true)
        => DuaChu(vat, Tuyen, lat);

    /// <summary>Ngược của <see cref="DuaChuTheoBanChen"/>: chữ đã đưa về toạ độ khối bằng <see cref="VeHeToaDoKhoi"/>.</summary>
    public void DuaChuVeHeKhoi(Entity vat, bool preview = true)
        => DuaChu(vat, v => VeHeToaDoKhoi(Insertion + v), false);

    private static void DuaChu(Entity vat, Func<Vec2, Vec2> tuyen, bool lat)
    {
        switch (vat)
        {
            case CadText t:
            {
                var (goc, cao, rong, canh, co) = Chu(tuyen, t.RotationDeg, t.Height, t.WidthFactor, t.Justify, t.Mirror, lat);
                t.RotationDeg = goc; t.Height = cao; t.WidthFactor = rong; t.Justify = canh; t.Mirror = co;
                break;
            }
            case CadAttributeDef a:
            {
                var (goc, cao, rong, canh, co) = Chu(tuyen, a.RotationDeg, a.Height, a.WidthFactor, a.Justify, a.Mirror, lat);
                a.RotationDeg = goc; a.Height = cao; a.WidthFactor = rong; a.Justify = canh; a.Mirror = co;
                break;
            }
        }
    }

    private static (double Goc, double Cao, double Rong, TextJustify Canh, TextMirror Co) Chu(
        Func<Vec2, Vec2> tuyen, double gocDo, double cao, double rong, TextJustify canh, TextMirror co, bool lat)
    {
        double rad = gocDo * Math.PI / 180.0;
        var x = new Vec2(Math.Cos(rad), Math.Sin(rad));
        var u = tuyen(x);
        var v = tuyen(x.Perp());
        if (u.Length < 1e-12 || v.Length < 1e-12) return (gocDo, cao, rong, canh, co);
        double caoMoi = cao * v.Length;
        double rongMoi = rong * u.Length / v.Length;
        if (u.Cross(v) >= 0) return (ChuanDo(u.Angle * 180.0 / Math.PI), caoMoi, rongMoi, canh, co);
        // Soi gương: lấy hướng lên v làm chuẩn, dòng chữ chạy ngược u.
        double gocMoi = ChuanDo(v.Angle * 180.0 / Math.PI - 90.0);
        if (lat) return (gocMoi, caoMoi, rongMoi, canh, co ^ TextMirror.Backward);
        canh = canh switch { TextJustify.Left => TextJustify.Right, TextJustify.Right => TextJustify.Left, _ => canh };
        return (gocMoi, caoMoi, rongMoi, canh, co);
    }

    private static double ChuanDo(double d)
    {
        d %= 360.0;
        return d < 0 ? d + 360.0 : d;
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        yield return Insertion;
    }

    public override bool HitTest(Vec2 world, double tol) => Vec2.Distance(world, Insertion) <= tol;

    /// <summary>
    /// Điểm chèn đi theo phép biến đổi; góc, tỉ lệ và cờ soi gương đọc lại từ ảnh hai trục khối
    /// (trục Y giữ tỉ lệ dương, nên phép đối xứng bật cờ soi gương).
    /// </summary>
    public override void Transform(Func<Vec2, Vec2> map)
    {
        var goc = map(Insertion);
        var a = map(Insertion + Tuyen(new Vec2(1, 0))) - goc;
        var b = map(Insertion + Tuyen(new Vec2(0, 1))) - goc;
        Insertion = goc;
        if (a.Length < 1e-12 || b.Length < 1e-12) return;
        RotationRad = b.Angle - Math.PI / 2;
        double sx = a.Dot(new Vec2(1, 0).Rotate(RotationRad));
        Scale = Math.Abs(sx);
        SoiGuong = sx < 0;
        // TiLeZ tương đối theo X nên Z co cùng độ lớn X.
        if (Scale > 1e-12) TiLeY = b.Length / Scale;
    }

    public override IReadOnlyList<Grip> GetGrips() => new[] { new Grip(Id, 0, Insertion, GripKind.Move) };

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        if (index == 0) Insertion = newWorld;
    }

    protected override Entity CloneCore() => new CadBlockReference
    {
        BlockName = BlockName, Insertion = Insertion, RotationRad = RotationRad, Scale = Scale,
        TiLeY = TiLeY, TiLeZ = TiLeZ, SoiGuong = SoiGuong,
        AttributeValues = new Dictionary<string, string>(AttributeValues, StringComparer.OrdinalIgnoreCase),
        AttributeOverrides = AttributeOverrides.ToDictionary(k => k.Key, k => ChepGhiDe(k.Value), StringComparer.OrdinalIgnoreCase),
        ParameterValues = new Dictionary<string, string>(ParameterValues, StringComparer.OrdinalIgnoreCase),
    };

    private static AttributeOverride ChepGhiDe(AttributeOverride g) => new()
    {
        Position = g.Position, Height = g.Height, RotationDeg = g.RotationDeg, Justify = g.Justify,
        VerticalJustify = g.VerticalJustify, StyleName = g.StyleName, WidthFactor = g.WidthFactor,
        Mirror = g.Mirror, Invisible = g.Invisible, LayerId = g.LayerId, ColorIndex = g.ColorIndex,
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        base.ApplyGeometryFrom(source);
        if (source is CadBlockReference b)
        {
            var c = (CadBlockReference)b.CloneCore();
            BlockName = c.BlockName; Insertion = c.Insertion; RotationRad = c.RotationRad; Scale = c.Scale;
            TiLeY = c.TiLeY; TiLeZ = c.TiLeZ; SoiGuong = c.SoiGuong;
            AttributeValues = c.AttributeValues; AttributeOverrides = c.AttributeOverrides; ParameterValues = c.ParameterValues;
        }
    }
}
