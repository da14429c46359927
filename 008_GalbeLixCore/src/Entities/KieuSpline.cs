namespace GalbeLix.Core.Entities;

/// <summary>Cách dựng spline: đi qua các điểm khớp, hoặc theo đỉnh điều khiển (NURBS). DiemDieuKhien là tên khác của DinhDieuKhien.</summary>
public enum KieuSpline
{
    QuaDiem,
    DinhDieuKhien,

    DiemDieuKhien = DinhDieuKhien,
}
