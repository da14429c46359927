using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>
/// Tham chiếu ngoài (XREF): đường dẫn tệp (giữ như người dùng gõ), điểm chèn, tỉ lệ, góc, kiểu gắn/phủ,
/// nội dung đã nạp (toạ độ bản vẽ, do <see cref="XrefResolver"/> điền) và khung cắt XCLIP.
/// </summary>
public sealed class CadXref : Entity
{
    public string Path { get; set; } = "";
    public Vec2 Insertion { get; set; }
    public double Scale { get; set; } = 1.0;
    public double RotationRad { get; set; }
    /// <summary>Phủ (overlay): không đi theo khi bản vẽ này được tham chiếu tiếp.</summary>
    public bool IsOverlay { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsLoaded { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public string? LoadError { get; set; }
    /// <summary>Nội dung đã nạp, đã đặt vào toạ độ bản vẽ; không ghi ra tệp.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public List<Entity> Content { get; set; } = new();
    /// <summary>Các xref lồng đã nạp theo: (tên khối, đường dẫn).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public List<(string Name, string Path)> XrefLong { get; set; } = new();

    /// <summary>Khung cắt XCLIP (toạ độ bản vẽ).</summary>
    public Vec2? ClipMin { get; set; }
    public Vec2? ClipMax { get; set; }

    public bool HasClip => ClipMin.HasValue && ClipMax.HasValue;
    public bool HasContent => Content is { Count: > 0 };

    /// <summary>
    /// Giải đường dẫn: tuyệt đối giữ nguyên (chuẩn hoá); tương đối tính từ thư mục của
    /// <paramref name="documentFilePath"/> (tệp bản vẽ hoặc chính thư mục); không có gốc thì trả nguyên văn.
    /// </summary>
    public static string ResolvePath(string? path, string? documentFilePath)
    {
        var p = (path ?? "").Trim().Trim('"');
        if (p.Length == 0) return "";
        try
        {
            if (System.IO.Path.IsPathRooted(p)) return System.IO.Path.GetFullPath(p);
            if (string.IsNullOrWhiteSpace(documentFilePath)) return p;
            var thuMuc = Directory.Exists(documentFilePath) ? documentFilePath : System.IO.Path.GetDirectoryName(documentFilePath);
            return string.IsNullOrEmpty(thuMuc) ? p : System.IO.Path.GetFullPath(System.IO.Path.Combine(thuMuc, p));
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return p;
        }
    }

    public string ResolvedPath(string? documentFilePath) => ResolvePath(Path, documentFilePath);

    public bool TryCheckExists(string? documentFilePath, out string resolvedPath)
    {
        resolvedPath = ResolvedPath(documentFilePath);
        return resolvedPath.Length > 0 && File.Exists(resolvedPath);
    }

    /// <summary>Khung cắt (chuẩn hoá) khi có XCLIP.</summary>
    public bool TryGetVisibleRect(out Vec2 min, out Vec2 max)
    {
        min = max = default;
        if (ClipMin is not { } a || ClipMax is not { } b) return false;
        min = new Vec2(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y));
        max = new Vec2(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        return true;
    }

    /// <summary>Khung bao của nội dung đã nạp.</summary>
    public bool TryGetContentBounds(out Vec2 min, out Vec2 max)
    {
        min = max = default;
        bool co = false;
        foreach (var e in Content)
        {
            if (e is null || e.IsUnbounded || !e.TryGetBounds(out var a, out var b)) continue;
            if (!co) { min = a; max = b; co = true; continue; }
            min = new Vec2(Math.Min(min.X, a.X), Math.Min(min.Y, a.Y));
            max = new Vec2(Math.Max(max.X, b.X), Math.Max(max.Y, b.Y));
        }
        return co;
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        yield return Insertion;
    }

    /// <summary>Xref có khung cắt: chạm trong khung; không thì chỉ điểm chèn (nội dung do ChamKhoi xét).</summary>
    public override bool HitTest(Vec2 world, double tol)
        => TryGetVisibleRect(out var min, out var max)
            ? RectClip.Contains(min, max, world, tol)
            : Vec2.Distance(world, Insertion) <= tol;

    public override bool TryGetBounds(out Vec2 min, out Vec2 max)
    {
        if (TryGetVisibleRect(out min, out max)) return true;
        if (TryGetContentBounds(out min, out max)) return true;
        min = max = Insertion;
        return true;
    }

    public override bool IntersectsRect(Vec2 min, Vec2 max)
        => TryGetVisibleRect(out var a, out var b)
            ? RectClip.Intersects(a, b, min, max)
            : RectClip.Contains(min, max, Insertion, 0);

    /// <summary>Điểm chèn, nội dung và khung cắt đi theo phép biến đổi; góc và tỉ lệ đọc lại từ ảnh trục X.</summary>
    public override void Transform(Func<Vec2, Vec2> map)
    {
        var goc = map(Insertion);
        var x = map(Insertion + new Vec2(Scale, 0).Rotate(RotationRad)) - goc;
        Insertion = goc;
        if (x.Length > 1e-12) { RotationRad = x.Angle; Scale = x.Length; }
        foreach (var e in Content) e?.Transform(map);
        if (ClipMin is { } a && ClipMax is { } b)
        {
            var g = new[] { map(a), map(b), map(new Vec2(a.X, b.Y)), map(new Vec2(b.X, a.Y)) };
            ClipMin = new Vec2(g.Min(p => p.X), g.Min(p => p.Y));
            ClipMax = new Vec2(g.Max(p => p.X), g.Max(p => p.Y));
        }
    }

    public override IReadOnlyList<Grip> GetGrips() => new[] { new Grip(Id, 0, Insertion, GripKind.Move) };

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        if (index == 0) { var d = newWorld - Insertion; Transform(p => p + d); }
    }

    protected override Entity CloneCore()
    {
        var c = new CadXref();
        c.ApplyGeometryFrom(this);
        return c;
    }

    /// <summary>Chép đường dẫn, đặt chỗ, kiểu gắn, trạng thái nạp và khung cắt; nội dung đã nạp được nhân bản.</summary>
    public override void ApplyGeometryFrom(Entity source)
    {
        base.ApplyGeometryFrom(source);
        if (source is CadXref x)
        {
            Path = x.Path; Insertion = x.Insertion; Scale = x.Scale; RotationRad = x.RotationRad;
            IsOverlay = x.IsOverlay; IsLoaded = x.IsLoaded; LoadError = x.LoadError;
            Content = x.Content.Select(e => e.CloneEntity()).ToList();
            XrefLong = new List<(string, string)>(x.XrefLong);
            ClipMin = x.ClipMin; ClipMax = x.ClipMax;
        }
    }
}
