using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Model;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Aec.Display;

/// <summary>
/// Bộ đo dải cao độ của cấu kiện kiến trúc / MEP cho <see cref="ElevationModel"/> của lõi (ELEVAUDIT, mặt cắt):
/// trần theo đáy kết cấu tầng trên, móng và ram theo cao độ riêng, tuyến kỹ thuật theo hồ sơ tuyến, còn lại theo
/// khối extrusion của <see cref="ModelExtrusion"/>.
/// </summary>
public static class CaoDoCauKien
{
    /// <summary>Đăng ký bộ đo một lần (gọi lại không thêm bản thứ hai).</summary>
    public static void DangKy()
    {
        Func<Entity, Level?, double, double, ElevationBand?> bo = Do;
        if (!ElevationModel.BoDo.Contains(bo)) ElevationModel.BoDo.Add(bo);
    }

    private static ElevationBand? Do(Entity e, Level? tang, double chieuCaoTangMm, double dayKetCauTrenMm)
    {
        double san = tang?.ElevationMm ?? 0;
        switch (e)
        {
            case AecCeiling c:
                return new ElevationBand(c.SoffitElevationMm(dayKetCauTrenMm), c.TopElevationMm(dayKetCauTrenMm));
            case AecFoundation f:
                return new ElevationBand(san + f.BaseElevationMm, san + f.TopElevationMm);
            case AecRamp r:
                return new ElevationBand(san + Math.Min(r.StartElevationMm, r.EndElevationMm), san + Math.Max(r.StartElevationMm, r.EndElevationMm));
            case AecPipeRun or AecDuctRun or AecWireRun or AecCableTray:
                var (ho, _) = MepClash.LapHoSoTuyen(e, san, false);
                return ho is { } h
                    ? new ElevationBand(Math.Min(h.DayDauMm, h.DayCuoiMm), Math.Max(h.DayDauMm, h.DayCuoiMm) + h.CaoMm)
                    : null;
        }
        return ModelExtrusion.FromEntity(e, san, chieuCaoTangMm) is { } b ? new ElevationBand(b.BottomMm, b.TopMm) : null;
    }
}
