namespace GalbeLix.Core.Script;

/// <summary>Thân một hàm dựng sẵn: nhận các tham số đã định trị.</summary>
public delegate GiaTri ThucThiHam(INgonCanhChay nc, IReadOnlyList<GiaTri> thamSo, ViTri vi);
