using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Drafting;

/// <summary>Ứng viên bắt điểm — dữ liệu thuần cho helper/test; lớp nhớ không copy.</summary>
public readonly record struct UngVienBatDiem(
    Vec2 Diem,
    OsnapMode Kieu,
    int Tang,
    double Xa,
    Guid Nguon1 = default,
    Guid Nguon2 = default);
