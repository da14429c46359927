using System;
using System.Linq;
using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Model;
using GalbeLix.Core.Commands;

namespace GalbeLix.Aec.Commands
{
    public static class MepClashCommands
    {
        public static void Register(CommandEngine engine)
        {
            // All three names create a new command each time, so no state carries over between
            // runs.
            engine.RegisterMany(new[] { "MEPCLASH", "CLASH", "VACHAM" },
                () => new MepClashCommand());
        }
    }

    /// <summary>
    /// MEPCLASH — kể ra chỗ va chạm giữa các tuyến ống gió, ống nước, dây điện, máng cáp
    /// và kết cấu.
    ///
    /// Dò 2.5D: so trên mặt bằng, trong dải cao độ. Tuyến không đọc được cao độ được kể
    /// riêng và phải nằm cùng câu trả lời.
    /// </summary>
    public sealed class MepClashCommand : CadCommandBase
    {
        public override string Name => "MEPCLASH";

        public override void Start(CommandContext ctx)
        {
            // The denominator counts every service run on the floor, so SoTuyenDaDo/soHeThong
            // shows how many runs had a readable elevation.
            int soHeThong = ctx.Document.ActiveEntities.ToList().Count(e =>
                e is AecPipeRun or AecDuctRun or AecWireRun or AecCableTray);

            if (soHeThong == 0)
            {
                ctx.Msg("MEPCLASH: tầng này chưa có tuyến kỹ thuật nào để dò.");
                return;
            }

            // The default wall height is passed in as the elevation setting for the 2.5D check.
            var loai = MepClash.Do(ctx.Document, ctx.Settings.Display.DefaultWallHeightMm);

            ctx.Msg($"MEPCLASH — dò va chạm 2.5D: {loai.SoTuyenDaDo}/{soHeThong} tuyến đọc "
                + $"được cao độ, {loai.SoDamDaDo} dầm, {loai.SoCapDaSo} cặp phải so.");

            foreach (var vc in loai.VaChams)
                ctx.Msg((vc.Muc == MucVaCham.DamKetCau ? "  · " : "  ! ") + vc.MoTa);

            // Phần không kiểm được là phần QUAN TRỌNG: câu trả lời "không có va chạm" chỉ có
            // nghĩa với điều kiện "trong số những tuyến đã đọc được cao độ". Lộ ra chỗ đó
            // thay vì để tổng kết nói "không thấy va chạm".
            if (loai.ChuaDo.Count > 0)
            {
                ctx.Msg($"  ? Chưa dò được {loai.ChuaDo.Count} tuyến — chúng KHÔNG được coi "
                    + "là sạch:");
                foreach (var chua in loai.ChuaDo)
                    ctx.Msg("      " + chua.Dong);
            }

            ctx.Msg(TongKet(loai));
        }

        private static string TongKet(KetQuaVaCham kq)
        {
            int dam = kq.VaChams.Count(v => v.Muc == MucVaCham.DamKetCau);
            int chong = kq.VaChams.Count(v => v.Muc == MucVaCham.ChongLan);
            int hoHep = kq.VaChams.Count(v => v.Muc == MucVaCham.HoHep);

            // "Không tìm thấy" không được phép trở thành "không có" khi phần tìm đã dừng giữa
            // chừng: khoảng trống KHÔNG phải là bằng chứng.
            if (kq.VaChams.Count == 0)
            {
                // With no clashes found, "all clear" is stated only when every run was checked;
                // otherwise the answer is reported as undecided.
                return kq.KetLuanDayDu
                    ? "MEPCLASH: đã dò hết và không thấy va chạm."
                    : "MEPCLASH: CHƯA KẾT LUẬN ĐƯỢC — còn " + kq.ChuaDo.Count + " tuyến "
                      + "không đọc được cao độ. Phần dò được chưa lộ chỗ nào, nhưng đó "
                      + "không phải là sạch.";
            }

            string tong = $"MEPCLASH: {dam} chỗ đâm kết cấu, {chong} chỗ chồng lấn, "
                        + $"{hoHep} chỗ hở hẹp.";
            // Even when clashes are listed, runs that were not checked are still reported, so the
            // totals are not read as complete.
            return kq.KetLuanDayDu
                ? tong
                : tong + $" Ngoài ra còn {kq.ChuaDo.Count} tuyến chưa dò được.";
        }
    }
}
