namespace GalbeLix.Core.Drafting;

using GalbeLix.Core.Geometry;

/// <summary>Kiểu nét dùng cho bắt điểm mở rộng: đoạn, đường vô hạn, tia.</summary>
public enum KieuNetBatDiem
{
    Doan = 1,
    DuongVoHan = 4,
    Tia = 8,
}

/// <summary>Một đoạn/đường/tia cho bắt điểm; <c>Kieu == Doan</c>: <c>A/B</c> là hai đầu mút. <c>DuongVoHan</c>: đường không giới hạn qua <c>A</c> theo <c>B − A</c>. <c>Tia</c>: tia từ <c>A</c> hướng <c>B − A</c>.</summary>
public readonly record struct NetBatDiem(KieuNetBatDiem Kieu, Vec2 A, Vec2 B)
{
    public static NetBatDiem Doan(Vec2 a, Vec2 b) => new(KieuNetBatDiem.Doan, a, b);

    /// <summary>
    /// B holds diem + huong, not the direction itself; read the direction back as B − A. A zero
    /// huong gives A == B.
    /// </summary>
    public static NetBatDiem DuongVoHan(Vec2 diem, Vec2 huong) => new(KieuNetBatDiem.DuongVoHan, diem, diem + huong);

    /// <summary>
    /// Same encoding as DuongVoHan; only Kieu tells a ray apart.
    /// </summary>
    public static NetBatDiem Tia(Vec2 goc, Vec2 huong) => new(KieuNetBatDiem.Tia, goc, goc + huong);
}
