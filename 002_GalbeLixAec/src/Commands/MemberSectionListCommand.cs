using System;
using System.Linq;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;

namespace GalbeLix.Aec.Commands
{
    /// <summary>
    /// MEMSECLIST — liệt kê cột và dầm, gộp theo loại và tiết diện, kèm mác và khối lượng
    /// từng nhóm, rồi đếm những cấu kiện còn THIẾU mác bê tông.
    ///
    /// Không chọn gì thì liệt kê cả tầng; có chọn thì chỉ những cái đang chọn.
    /// </summary>
    public sealed class MemberSectionListCommand : CadCommandBase
    {
        public override string Name => "MEMSECLIST";

        public override void Start(CommandContext ctx)
        {
            var chon = MemberSectionCommand.Chon(ctx);
            // When nothing is selected, the list covers the whole floor and the header says so.
            bool toan_tang = chon.Count == 0;
            if (toan_tang)
            {
                chon = ctx.Document.ActiveEntities
                          .Where(e => e is AecColumn or AecBeam)
                          .ToList();
            }

            if (chon.Count == 0)
            {
                ctx.Msg("MEMSECLIST: tầng này chưa có cột hay dầm nào.");
                return;
            }

            ctx.Msg($"MEMSECLIST — {chon.Count} cấu kiện"
                + (toan_tang ? " (cả tầng)" : " đang chọn") + ":");

            // Groups sort by type and then by label with ordinal comparison, so the order stays
            // the same on every machine.
            foreach (var g in chon
                     .GroupBy(e => (loai: e is AecColumn ? "cột" : "dầm",
                                    nhan: MemberSectionCommand.NhanTietDien(e)))
                     .OrderBy(g => g.Key.loai, StringComparer.Ordinal)
                     .ThenBy(g => g.Key.nhan, StringComparer.Ordinal))
            {
                // Members with no grade are left out here, so a group with one grade plus some
                // missing still shows that grade; the missing ones are counted below.
                var macs = g.Select(MemberSectionCommand.MacCua)
                            .Where(m => m.Length > 0).Distinct().ToList();
                string mac = macs.Count switch
                {
                    0 => "chưa khai mác",
                    1 => macs[0],
                    _ => "nhiều mác",
                };

                // Volume is summed per group in m³ and printed to three decimals.
                double tong = g.Sum(e =>
                    e is AecColumn c ? c.VolumeM3 : e is AecBeam b ? b.VolumeM3 : 0d);

                ctx.Msg($"  {g.Key.nhan} — {g.Count()} {g.Key.loai}, {mac}, {tong:0.000} m³.");
            }

            int thieu_mac = chon.Count(e =>
                MemberSectionCommand.MacCua(e).Length == 0);
            if (thieu_mac > 0)
            {
                ctx.Msg($"MEMSECLIST: {thieu_mac} cấu kiện chưa khai mác bê tông (gõ "
                    + "MEMSECTION M<mác>).");
            }
        }

        /// <summary>
        /// Everything is printed in Start, so Enter just finishes the command.
        /// </summary>
        public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
    }
}
