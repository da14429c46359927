namespace GalbeLix.Core.Script;

/// <summary>Thân một dạng đặc biệt: nhận nguyên cả biểu thức, chưa định trị.</summary>
public delegate GiaTri ThucThiDangDacBiet(INgonCanhChay nc, DanhSach bieuThuc, MoiTruong mt);
