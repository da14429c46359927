using System.Collections.Generic;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Kết quả sinh sơ đồ một nhánh.
/// VongLap là danh sách nguyên chất (một bản sao duy nhất, không embed).
/// Aptomat liệt tất cả vị trí ứng viên để overlay.
/// </summary>
/// <param name="Vat">Danh sách vật dùng - mỗi vật = một CurveEntity.</param>
/// <param name="SoTu">Số từ</param>
/// <param name="SoLo">Số lộ</param>
/// <param name="VongLap">Vòng lặp nguyên chất không kèm overlays</param>
/// <param name="Aptomat">Tất cả vị trí ứng viên aptomat (Tu, Lo, Dau) để overlay</param>
public sealed record KetQuaSoDo(
    List<Entity> Vat,
    int SoTu,
    int SoLo,
    IReadOnlyList<string> VongLap,
    IReadOnlyList<ViTriAptomat> Aptomat);

/// <summary>
/// Vị trí một aptomat tại đầu một từ. Tu và Lo là giá trị nguyên chất;
/// lớp vẽ tự ghép prefix.
/// </summary>
public readonly record struct ViTriAptomat(string Tu, string Lo, Vec2 Dau);
