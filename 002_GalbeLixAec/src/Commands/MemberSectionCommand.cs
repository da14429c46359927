/*
 * Assigns a parsed section to the selected columns and beams, then reports the result. Start only
 * checks the selection and sets the prompt. OnText reads the selection again, parses the typed
 * text with MemberSectionParamParser, applies it per entity type and records one undo group.
 * ApDungChoCot and ApDungChoDam fall back to each member's current dimensions for any value the
 * text leaves out, and only columns take the rotation. Chon, NhanTietDien and MacCua are internal,
 * so MemberSectionListCommand lists members using the same selection filter, labels and grades.
 */
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;

namespace GalbeLix.Aec.Commands
{
    /// <summary>
    /// MEMSECTION — gán tiết diện cho cột/dầm đã chọn.
    ///
    /// Gõ `D400`, `400x350`, `I300x150` hay `I300x150 R30` — R là góc xoay của cột
    /// (dầm bỏ qua góc xoay), M là mác bê tông.
    /// </summary>
    public sealed class MemberSectionCommand : CadCommandBase
    {
        public override string Name => "MEMSECTION";

        public override void Start(CommandContext ctx)
        {
            var chon = Chon(ctx);
            // An empty selection returns here with Prompt left unset, so no text input is
            // requested.
            if (chon.Count == 0)
            {
                ctx.Msg("MEMSECTION: chưa chọn cột hay dầm nào. Chọn trước rồi gọi lại lệnh.");
                return;
            }

            ctx.Msg($"MEMSECTION: {chon.Count} cấu kiện — {MoTa(chon)}");
            Prompt = "Tiết diện [300x500 / D400 tròn / I,H,C,L,HOP thép hình], R<góc> M<mác>:";
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var chon = Chon(ctx);
            // The selection is read again on every text entry; if it has become empty since Start,
            // the command cancels instead of editing nothing.
            if (chon.Count == 0) return CommandResult.Cancelled;

            if (!MemberSectionParamParser.TryParse(text, out var ts, out var ly_do))
            {
                ctx.Msg("MEMSECTION: " + ly_do + ". Ví dụ: 300x500 — D400 — "
                    + "I300x150 R30 MB25 — HOP100x200 TW4.");
                // Continue keeps the prompt active, so the user can retype after seeing the parse
                // error and the examples.
                return CommandResult.Continue;
            }

            int bo_qua_goc_xoay = 0;
            // The snapshots must be taken before any edit; truoc[i] pairs with chon[i] by index in
            // the undo loop below.
            var truoc = chon.Select(e => e.CloneEntity()).ToList();

            ctx.Undo.BeginGroup();
            try
            {
                foreach (var e in chon)
                {
                    if (e is AecColumn c)
                    {
                        ApDungChoCot(c, ts);
                    }
                    else if (e is AecBeam d)
                    {
                        ApDungChoDam(d, ts);
                        // This counts only when a rotation was typed, since ApDungChoDam never
                        // reads GocXoayDo and the value is dropped for beams.
                        if (ts.GocXoayDo is not null) bo_qua_goc_xoay++;
                    }
                }

                // Phải chụp undo SAU khi sửa, nếu không "trước" lẫn "sau" đều là trạng thái mới.
                for (int i = 0; i < chon.Count; i++)
                    ctx.PushGeometryUndo(chon[i], truoc[i], chon[i].CloneEntity(), Name);
            }
            finally
            {
                // Closing the group in finally keeps the undo grouping balanced even if applying
                // the section throws partway through.
                ctx.Undo.EndGroup(Name);
            }

            ctx.Msg("MEMSECTION: " + MoTa(chon));
            if (bo_qua_goc_xoay > 0)
            {
                ctx.Msg($"MEMSECTION: {bo_qua_goc_xoay} dầm bỏ qua góc xoay — mặt bằng nhìn dầm từ trên "
                    + "xuống nên xoay quanh trục dầm không đổi nét nào.");
            }
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Pressing Enter with no text cancels; nothing has been changed at that point.
        /// </summary>
        public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Cancelled;

        private static void ApDungChoCot(AecColumn c, MemberSectionParams ts)
        {
            if (ts.Dang is { } dang)
            {
                // The round diameter takes ts.Rong, else ts.Cao, else the current Width, so D400
                // sets 400 whichever field the parser filled.
                if (dang == MemberSectionShape.Tron)
                    c.DatTietDienTron(ts.Rong ?? ts.Cao ?? c.Width);
                else if (dang == MemberSectionShape.Rectangular)
                    c.DatTietDienChuNhat(ts.Rong ?? c.Width, ts.Cao ?? c.Depth);
                else if (dang.LaThepHinh())
                    c.DatTietDienThep(dang, ts.Cao ?? c.Depth, ts.Rong);
            }
            else
            {
                // Without a shape, only the typed dimensions change and the column keeps its
                // existing section shape.
                if (ts.Rong is double w2) c.Width = w2;
                if (ts.Cao is double h2) c.Depth = h2;
                // For example, a round column given only ts.Cao = 500 first gets Depth 500, then
                // Depth is reset to its unchanged Width.
                if (c.SectionShape == MemberSectionShape.Tron) c.Depth = c.Width; // tròn thì 2 cạnh bằng đường kính
            }

            if (ts.BeDayCanh is double tf) c.FlangeThicknessMm = tf;
            if (ts.BeDayBung is double tw) c.WebThicknessMm = tw;
            if (ts.GocXoayDo is double goc) c.RotationDeg = goc;
            if (ts.MacBeTong is { } mac) c.ConcreteGrade = mac;
        }

        private static void ApDungChoDam(AecBeam b, MemberSectionParams ts)
        {
            if (ts.Dang is { } dang)
            {
                // Beams are given a rectangle here for round input, and each side falls back to
                // the other typed value, so D400 yields a 400 by 400 beam.
                if (dang == MemberSectionShape.Tron)
                    b.DatTietDienChuNhat(ts.Rong ?? ts.Cao ?? b.Width, ts.Cao ?? ts.Rong ?? b.HeightMm);
                else if (dang == MemberSectionShape.Rectangular)
                    b.DatTietDienChuNhat(ts.Rong ?? b.Width, ts.Cao ?? b.HeightMm);
                else if (dang.LaThepHinh())
                    b.DatTietDienThep(dang, ts.Cao ?? b.HeightMm, ts.Rong);
            }
            else
            {
                if (ts.Rong is double w2) b.Width = w2;
                if (ts.Cao is double h2) b.HeightMm = h2;
            }

            if (ts.BeDayCanh is double tf) b.FlangeThicknessMm = tf;
            if (ts.BeDayBung is double tw) b.WebThicknessMm = tw;
            if (ts.MacBeTong is { } mac) b.ConcreteGrade = mac;
        }

        internal static List<Entity> Chon(CommandContext ctx) =>
            ctx.Document.SelectedEntities()
               .Where(e => e is AecColumn or AecBeam).ToList();

        internal static string NhanTietDien(Entity e) => e switch
        {
            AecColumn c => c.SectionLabel,
            AecBeam b => b.SectionLabel,
            _ => "?",
        };

        internal static string MacCua(Entity e) => e switch
        {
            AecColumn c => c.EffectiveConcreteGrade,
            AecBeam b => b.EffectiveConcreteGrade,
            _ => "",
        };

        private static string MoTa(IReadOnlyList<Entity> chon)
        {
            var nhan = chon.Select(NhanTietDien).Distinct().ToList();
            // Empty grades are removed before Distinct, so unassigned members never turn one grade
            // into several; grades "", B25, B25 give "mác B25".
            var macs = chon.Select(MacCua).Where(m => m.Length > 0).Distinct().ToList();
            string mac = macs.Count switch
            {
                0 => "chưa khai mác",
                1 => "mác " + macs[0],
                _ => "nhiều mác",
            };

            // A single distinct label is printed as is; three distinct labels print "3 kiểu tiết
            // diện".
            return (nhan.Count == 1 ? nhan[0] : nhan.Count + " kiểu tiết diện")
                + ", " + mac;
        }
    }
}
