using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>
/// Tham số khối động: tên (khoá trong <see cref="CadBlockReference.ParameterValues"/>), loại,
/// giá trị mặc định dạng chuỗi, gốc / tay cầm (toạ độ khối) và tập giá trị được phép.
/// Chặn dưới / trên ≤ 0 nghĩa là không chặn; khoảng góc 0..0 nghĩa là không chặn góc.
/// </summary>
public sealed class BlockParameter
{
    public string Name { get; set; } = "";
    public BlockParamKind Kind { get; set; }
    public string DefaultValue { get; set; } = "";
    public Vec2 BasePoint { get; set; }
    public Vec2 HandlePoint { get; set; }
    /// <summary>Góc gốc (độ) của tham số xoay.</summary>
    public double BaseAngle { get; set; }
    /// <summary>Khoảng cách đo từ giữa: hai đầu cùng dời, mỗi đầu nửa độ thay đổi.</summary>
    public bool DoTuGiua { get; set; }
    /// <summary>Tham số xích: đổi theo hành động của tham số khác.</summary>
    public bool Chain { get; set; }

    public double MinValue { get; set; }
    public double MaxValue { get; set; }
    public double ValueIncrement { get; set; }
    public List<double>? ValueList { get; set; }

    public double MinAngle { get; set; }
    public double MaxAngle { get; set; }
    public double AngleIncrement { get; set; }
    public List<double>? AngleList { get; set; }

    public double VerticalMin { get; set; }
    public double VerticalMax { get; set; }
    public double VerticalIncrement { get; set; }
    public List<double>? VerticalList { get; set; }

    /// <summary>Bảng tra: các hàng và có tra ngược từ giá trị về nhãn hay không.</summary>
    public List<BlockLookupRow>? LookupRows { get; set; }
    public bool ReverseLookup { get; set; }

    public BlockParameter Clone()
    {
        var c = (BlockParameter)MemberwiseClone();
        c.ValueList = ValueList is null ? null : new List<double>(ValueList);
        c.AngleList = AngleList is null ? null : new List<double>(AngleList);
        c.VerticalList = VerticalList is null ? null : new List<double>(VerticalList);
        c.LookupRows = LookupRows?.Select(h => h.Clone()).ToList();
        return c;
    }

    /// <summary>Đưa khoảng cách về tập được phép: giá trị gần nhất của danh sách, hoặc bội bước
    /// tính từ chặn dưới, rồi kẹp trong chặn dưới / trên.</summary>
    public double ChanKhoangCach(double v) => Chan(v, MinValue, MaxValue, ValueIncrement, ValueList);

    /// <summary>Chặn giá trị cực: khoảng cách như <see cref="ChanKhoangCach"/>; góc (độ) theo danh sách
    /// / bước góc và khoảng góc (tính vòng 360°) nếu có khai.</summary>
    public (double KhoangCach, double GocDo) ChanCuc(double khoangCach, double gocDo)
    {
        var dai = ChanKhoangCach(khoangCach);
        var goc = gocDo;
        if (AngleList is { Count: > 0 })
            goc = AngleList.OrderBy(a => Math.Abs(LechGoc(a, goc))).First();
        else if (AngleIncrement > 0)
            goc = MinAngle + Math.Round((goc - MinAngle) / AngleIncrement) * AngleIncrement;
        if (MinAngle != 0 || MaxAngle != 0)
        {
            var a = Math.Min(MinAngle, MaxAngle);
            var b = Math.Max(MinAngle, MaxAngle);
            var rong = (goc - a) % 360;
            if (rong < 0) rong += 360;
            // Ngoài khoảng: về đầu khoảng gần hơn (theo vòng tròn).
            if (a + rong > b + 1e-9)
                goc = Math.Abs(LechGoc(goc, a)) <= Math.Abs(LechGoc(goc, b)) ? a : b;
            else goc = a + rong;
        }
        return (dai, goc);
    }

    private static double LechGoc(double a, double b)
    {
        var d = (a - b) % 360;
        if (d > 180) d -= 360;
        if (d < -180) d += 360;
        return d;
    }

    private static double Chan(double v, double min, double max, double buoc, List<double>? ds)
    {
        if (!double.IsFinite(v)) return v;
        if (ds is { Count: > 0 })
            v = ds.OrderBy(x => Math.Abs(x - v)).First();
        else if (buoc > 0)
            v = Math.Max(min, 0) + Math.Round((v - Math.Max(min, 0)) / buoc) * buoc;
        if (min > 0 && v < min) v = min;
        if (max > 0 && v > max) v = max;
        return v;
    }
}
