namespace GalbeLix.Core.Geometry;

/// <summary>Điểm / véc-tơ 2D trong toạ độ thế giới (mm).</summary>
public readonly record struct Vec2(double X, double Y)
{
    public static Vec2 Zero => default;

    public double Length => Math.Sqrt(X * X + Y * Y);

    /// <summary>Góc (rad) của véc-tơ so với trục X.</summary>
    public double Angle => Math.Atan2(Y, X);

    /// <summary>Véc-tơ đơn vị cùng hướng; véc-tơ không giữ nguyên là không.</summary>
    public Vec2 Normalized()
    {
        double len = Length;
        return len < 1e-12 ? Zero : new Vec2(X / len, Y / len);
    }

    /// <summary>Véc-tơ vuông góc, quay +90°.</summary>
    public Vec2 Perp() => new(-Y, X);

    /// <summary>Quay quanh gốc toạ độ một góc (rad) ngược chiều kim đồng hồ.</summary>
    public Vec2 Rotate(double radians)
    {
        double c = Math.Cos(radians), s = Math.Sin(radians);
        return new Vec2(X * c - Y * s, X * s + Y * c);
    }

    public double Dot(Vec2 other) => X * other.X + Y * other.Y;
    public double Cross(Vec2 other) => X * other.Y - Y * other.X;

    public static double Dot(Vec2 a, Vec2 b) => a.X * b.X + a.Y * b.Y;
    public static double Cross(Vec2 a, Vec2 b) => a.X * b.Y - a.Y * b.X;
    public static double Distance(Vec2 a, Vec2 b) => (a - b).Length;

    public static Vec2 operator +(Vec2 a, Vec2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vec2 operator -(Vec2 a) => new(-a.X, -a.Y);
    public static Vec2 operator *(Vec2 a, double k) => new(a.X * k, a.Y * k);
    public static Vec2 operator *(double k, Vec2 a) => new(a.X * k, a.Y * k);
    public static Vec2 operator /(Vec2 a, double k) => new(a.X / k, a.Y / k);
}
