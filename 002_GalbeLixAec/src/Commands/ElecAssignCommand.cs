using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;

namespace GalbeLix.Aec.Commands
{
    /// <summary>
    /// Gán thiết bị và tuyến dây vào một mạch (<c>ELECASSIGN</c>).
    ///
    /// Vì sao lệnh này tồn tại riêng thay vì đưa câu hỏi "bỏ vào mạch nào" vào lệnh
    /// vẽ: một mặt bằng thường có cả chục mạch, mà người dùng vẽ ba chiếc tại một
    /// chỗ. Chọn trước - vẽ tự do - gán sau ba bước rời
    /// rạc đó mới ăn khớp với cách người ta làm việc.
    ///
    /// Lệnh chỉ ĐỔI MẠCH. Nó không đụng toạ độ.
    /// </summary>
    public sealed class ElecAssignCommand : CadCommandBase
    {
        public override string Name => "ELECASSIGN";

        /// <summary>True khi đang chờ người dùng gõ tên mạch.</summary>
        private bool _choTen;

        public override void Start(CommandContext ctx)
        {
            _choTen = false;

            var thietBi = ctx.Document.SelectedEntities().OfType<AecElectricalDevice>().ToList();
            var tuyen = ctx.Document.SelectedEntities().OfType<AecWireRun>().ToList();

            if (thietBi.Count == 0 && tuyen.Count == 0)
            {
                ctx.Msg("ELECASSIGN: chưa chọn thiết bị hay tuyến dây nào. Chọn trước rồi gọi lại lệnh.");
                return;
            }

            // Chọn đúng một mạch thì không hỏi thêm.
            var coChon = ElecShared.SelectedCircuit(ctx);
            if (coChon != null)
            {
                Gan(ctx, thietBi, tuyen, coChon);
                return;
            }

            // SelectedCircuit returned null, so either no circuit or several are selected; several
            // is ambiguous and stops the command instead of guessing.
            int soMachDaChon = ctx.Document.SelectedEntities()
                .OfType<AecElectricalCircuit>().Count();
            if (soMachDaChon > 1)
            {
                ctx.Msg($"ELECASSIGN: tập chọn có {soMachDaChon} mạch, không rõ gán vào mạch nào.");
                return;
            }

            // Chưa chọn mạch nào: hỏi tên.
            _choTen = true;
            ExpectsFreeText = true;
            Prompt = "Tên mạch để gán (Enter = gỡ khỏi mạch):";
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // OnText reaching here without a pending name prompt ends the command rather than
            // treating the text as a circuit name.
            if (!_choTen) return CommandResult.Cancelled;

            string ten = (text ?? "").Trim();

            // Lấy lại tập chọn: người dùng có thể chọn thêm trong lúc lệnh chờ chữ.
            var thietBi = ctx.Document.SelectedEntities().OfType<AecElectricalDevice>().ToList();
            var tuyen = ctx.Document.SelectedEntities().OfType<AecWireRun>().ToList();

            // Enter không cho tên nào = gỡ khỏi mạch.
            if (ten.Length == 0) return Gan(ctx, thietBi, tuyen, null);

            var mach = ElecShared.FindByName(ctx, ten);
            if (mach == null)
            {
                // Circuits with an empty name are left out of the hint list so it never shows
                // blank entries.
                var co = ElecShared.Circuits(ctx)
                    .Select(c => c.Name).Where(x => x.Length > 0).ToList();
                ctx.Msg($"Không có mạch tên \"{ten}\"." +
                        (co.Count == 0 ? " Bản vẽ chưa có mạch nào." : $" Đang có: {string.Join(", ", co)}."));
                // Không thoát: hỏi lại tên để người dùng sửa, thay vì bắt chạy lệnh từ đầu.
                return CommandResult.Continue;
            }

            return Gan(ctx, thietBi, tuyen, mach);
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            // If Start already finished (nothing selected, or a circuit was assigned directly),
            // Enter simply completes the command.
            if (!_choTen) return CommandResult.Completed;

            // Enter lúc đang chờ tên = gỡ khỏi mạch.
            var thietBi = ctx.Document.SelectedEntities().OfType<AecElectricalDevice>().ToList();
            var tuyen = ctx.Document.SelectedEntities().OfType<AecWireRun>().ToList();
            return Gan(ctx, thietBi, tuyen, null);
        }

        private CommandResult Gan(CommandContext ctx,
            List<AecElectricalDevice> thietBi, List<AecWireRun> tuyen, AecElectricalCircuit mach)
        {
            // A null circuit maps to Guid.Empty, so unassigning writes the empty id rather than
            // leaving the old one in place.
            Guid dich = mach?.Id ?? Guid.Empty;

            // Every device and wire-run change goes into one undo group, so a single undo reverts
            // the whole assignment; the finally block closes the group even if a clone or push
            // throws.
            ctx.Undo.BeginGroup();
            try
            {
                foreach (var d in thietBi)
                {
                    // The entity is cloned before and after the change so the undo entry holds
                    // both states; cloning after the change but before CircuitId is set would
                    // record no difference.
                    var truoc = d.CloneEntity();
                    d.CircuitId = dich;
                    ctx.PushGeometryUndo(d, truoc, d.CloneEntity(), Name);
                }
                foreach (var w in tuyen)
                {
                    var truoc = w.CloneEntity();
                    w.CircuitId = dich;
                    ctx.PushGeometryUndo(w, truoc, w.CloneEntity(), Name);
                }
            }
            finally
            {
                ctx.Undo.EndGroup(Name);
            }

            // The wire-run part is added only when there are runs, e.g. "3 thiết bị và 2 tuyến
            // dây", or just "3 thiết bị" when there are none.
            string dua = $"{thietBi.Count} thiết bị" +
                         (tuyen.Count > 0 ? $" và {tuyen.Count} tuyến dây" : "");

            if (mach == null)
            {
                ctx.Msg($"ELECASSIGN: gỡ {dua} khỏi mạch.");
            }
            else
            {
                // Phản hồi bằng tải của LỘ. Không chỉ báo "đã gán": người dùng cần
                // biết ngay bỏ thêm ba ổ cắm nữa vào thì mạch quá tải còn mấy bước.
                var tong = mach.Tally(ctx.Document.ActiveEntities.ToList());
                ctx.Msg($"ELECASSIGN: gán {dua} vào mạch {mach.PlanLabel}. " +
                        $"Lộ này giờ {tong.DeviceCount} thiết bị, {tong.DesignLoadW:0} W, I={tong.CurrentA:0.0} A.");
            }

            ctx.Redraw();
            return CommandResult.Completed;
        }
    }

    /// <summary>
    /// Bảng mạch của tầng (<c>ELECLIST</c>): mỗi lộ một dòng tải, kèm một dòng
    /// về dây dẫn.
    ///
    /// Vẽ xong một tầng, bước tự nhiên tiếp theo là xem các mạch đã đủ chưa và có
    /// lỗi gì không.
    /// </summary>
    public sealed class ElecListCommand : CadCommandBase
    {
        public override string Name => "ELECLIST";

        public override void Start(CommandContext ctx)
        {
            var tatCa = ctx.Document.ActiveEntities.ToList();
            var chon = ctx.Document.SelectedEntities().OfType<AecElectricalCircuit>().ToList();

            // With no circuit selected the list covers the whole floor; otherwise only the
            // selected circuits are listed, but each is still tallied against all active entities.
            bool laCaTang = chon.Count == 0;
            var mach = laCaTang
                ? tatCa.OfType<AecElectricalCircuit>().ToList()
                : chon;

            if (mach.Count == 0)
            {
                ctx.Msg("ELECLIST: tầng này chưa có mạch điện nào. Tạo bằng ELECCIRCUIT.");
                return;
            }

            ctx.Msg($"ELECLIST — {mach.Count} mạch{(laCaTang ? " (cả tầng)" : " đang chọn")}:");

            double tongWatt = 0;
            double tongDay = 0;
            foreach (var m in mach.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
            {
                var tong = m.Tally(tatCa);
                tongWatt += tong.DesignLoadW;
                tongDay += tong.ConductorLengthMm;
                ctx.Msg("  " + ElecShared.Describe(m, tong) + ".");
                ctx.Msg("      " + ElecShared.DescribeWiring(m, tong) + ".");
            }

            int moCoi = tatCa.OfType<AecElectricalDevice>().Count(d => d.IsOrphan);
            // Conductor length is summed in millimetres and shown in metres, e.g. 45300 mm prints
            // as 45.3 m.
            ctx.Msg($"ELECLIST: tổng {tongWatt:0} W, dây phải mua {tongDay / 1000d:0.0} m." +
                    (moCoi > 0 ? $" Còn {moCoi} thiết bị chưa gán mạch — chạy ELECCHECK." : ""));
        }

        public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
    }

    /// <summary>
    /// Soát lỗi phần điện của tầng (<c>ELECCHECK</c>): mạch quá tải, mạch chưa có
    /// tuyến dây, thiết bị và tuyến dây mồ côi, mối nối thủng.
    ///
    /// Tách riêng khỏi ELECLIST vì hai câu hỏi khác nhau: LIST trả lời "có gì",
    /// CHECK trả lời "có sai không".
    /// </summary>
    public sealed class ElecCheckCommand : CadCommandBase
    {
        public override string Name => "ELECCHECK";

        public override void Start(CommandContext ctx)
        {
            var tatCa = ctx.Document.ActiveEntities.ToList();
            var mach = tatCa.OfType<AecElectricalCircuit>().ToList();
            var thietBi = tatCa.OfType<AecElectricalDevice>().ToList();
            var tuyen = tatCa.OfType<AecWireRun>().ToList();

            if (mach.Count == 0 && thietBi.Count == 0 && tuyen.Count == 0)
            {
                ctx.Msg("ELECCHECK: tầng này chưa có gì thuộc phần điện.");
                return;
            }

            ctx.Msg($"ELECCHECK — soát {mach.Count} mạch, {thietBi.Count} thiết bị, {tuyen.Count} tuyến dây.");

            // The count is of findings, not entities: a group of 12 orphan devices adds one, while
            // a single circuit can add several.
            int loi = 0;

            // 1. Thiết bị mồ côi: vẽ xong mà quên gán mạch thì số W của lộ sẽ thấp
            //    hơn thực tế — thứ nguy hiểm nhất vì nhìn vào không thấy chỗ nào sai.
            var moCoi = thietBi.Where(d => d.IsOrphan).ToList();
            if (moCoi.Count > 0)
            {
                loi++;
                ctx.Msg($"  · {moCoi.Count} thiết bị mồ côi (chưa gán mạch): {MoTaVaiCai(moCoi.Select(d => (d.KindLabel + " " + d.Tag).Trim()))}");
            }

            var moCoiDay = tuyen.Where(w => w.IsOrphan).ToList();
            if (moCoiDay.Count > 0)
            {
                loi++;
                ctx.Msg($"  · {moCoiDay.Count} tuyến dây mồ côi — chiều dài của chúng không vào lộ nào.");
            }

            // 2. Mối nối thủng: thiết bị hoặc tuyến dây trỏ vào mạch đã bị xoá.
            var thung = EntityReferenceRegistry.FindDangling(tatCa)
                .Where(x => x.Relation == "thiết bị điện→mạch" || x.Relation == "tuyến dây→mạch")
                .ToList();
            if (thung.Count > 0)
            {
                loi++;
                ctx.Msg($"  · {thung.Count} mối nối trỏ vào mạch không còn tồn tại.");
            }

            // 3. Từng mạch.
            foreach (var m in mach.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
            {
                var tong = m.Tally(tatCa);

                if (tong.DeviceCount == 0)
                {
                    loi++;
                    ctx.Msg($"  · Mạch {m.PlanLabel} chưa có thiết bị nào.");
                    // With no devices there is no load, so the remaining per-circuit checks are
                    // skipped.
                    continue;
                }

                if (tong.Overloaded)
                {
                    loi++;
                    ctx.Msg($"  · Mạch {m.PlanLabel} quá tải: dòng tính toán {tong.CurrentA:0.0} A " +
                            $"vượt aptomat {m.BreakerRatingA:0} A.");
                }

                if (!tong.HasRoute)
                {
                    loi++;
                    ctx.Msg($"  · Mạch {m.PlanLabel} chưa vẽ tuyến dây — chưa soát được rớt áp và cỡ dây.");
                    // Voltage drop and conductor size need route length, so without a route those
                    // checks are skipped; overload has already been checked.
                    continue;
                }

                if (tong.DropExceeded)
                {
                    loi++;
                    ctx.Msg($"  · Mạch {m.PlanLabel} rớt áp {tong.VoltageDropPercent:0.00}% " +
                            $"vượt hạn {m.VoltageDropLimitPercent:0.0}% trên {tong.RouteLengthMm / 1000d:0.0} m.");
                }

                if (tong.ConductorUndersized(m.ConductorSizeMm2))
                {
                    loi++;
                    ctx.Msg($"  · Mạch {m.PlanLabel} dây {m.ConductorSizeMm2:0.0} mm² nhỏ hơn mức đề nghị {tong.RequiredConductorMm2:0.0} mm².");
                }
            }

            ctx.Msg(loi == 0 ? "ELECCHECK: không thấy lỗi." : $"ELECCHECK: {loi} chỗ cần xem lại.");
        }

        private static string MoTaVaiCai(IEnumerable<string> ten)
        {
            // At most six non-empty labels are shown; the ellipsis is always added, even when six
            // or fewer exist.
            var db = ten.Where(x => x.Length > 0).Take(6).ToList();
            return db.Count == 0 ? "(không có nhãn)" : string.Join(", ", db) + "…";
        }

        public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
    }
}
