/*
 * Runs an interactive drawing command that collects a cable tray route as an ordered list of
 * picked points and, on Enter, adds one AecCableTray built from them with undo. The state in _buoc
 * routes every input: OnPoint accepts points only while waiting for points, OnText either consumes
 * the value for the current sub-step or, at the point step, switches to a sub-step from a
 * one-letter keyword, and OnEnter either leaves a sub-step or finishes the route. Settings gather
 * in the template _mau and the label fields, which Start resets and OnEnter copies onto the new
 * entity. The file also declares a positional record, DongChuGiai.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands
{
    public sealed class CableTrayCommand : Core.Commands.CadCommandBase
    {
        // Trạng thái máy
        private enum Buoc
        {
            /// <summary>
            /// ChoDiem is the only state that accepts points and parses keywords; every other state
            /// is a one-input sub-step that goes back to ChoDiem through HoiDiem.
            /// </summary>
            ChoDiem,
            ChoLoai,
            ChoRong,
            ChoCao,
            ChoHoanThien,
            ChoCaoDo,
            ChoNhan,
            ChoKhoangNhan,
        }

        /// <summary>
        /// Picked points in click order; OnEnter copies them into the new entity's Path.
        /// </summary>
        private readonly List<Vec2> _diem = new();
        /// <summary>
        /// Template that is never added to the document; it only carries the current kind, size,
        /// finish and invert values until finish.
        /// </summary>
        private readonly AecCableTray _mau = new();

        private Buoc _buoc = Buoc.ChoDiem;
        private string _nhan = "";
        /// <summary>
        /// True only when the user typed a non-empty label; while false, the tag is generated from
        /// existing trays at finish time.
        /// </summary>
        private bool _nhanTuDat;
        /// <summary>
        /// Passed unchanged to LabelSpacingMm on the new tray; Start sets it back to 6000 each run.
        /// </summary>
        private double _khoangNhan = 6000;

        public override string Name => "CABLETRAY";

        public override void Start(Core.Commands.CommandContext ctx)
        {
            // Every field is reset here, so points and settings from an earlier run of this
            // instance never carry into a new route.
            _diem.Clear();
            _buoc = Buoc.ChoDiem;
            RubberBandFrom = null;

            // Mỗi lần vào lệnh là một lần máng mới: bắt đầu từ M 300 x 100 chưa khai.
            _mau.Kind = CableTrayKind.Trunking;
            _mau.WidthMm = 300;
            _mau.HeightMm = 100;
            _mau.Finish = CableTrayFinish.Unspecified;
            _mau.DeclaredStartInvertMm = null;
            _mau.DeclaredEndInvertMm = null;
            _nhan = "";
            _nhanTuDat = false;
            _khoangNhan = 6000;

            // The current layer becomes the layer obtained from GetOrCreateLayer("ELEC"), the same
            // call OnEnter uses for the tray's LayerId.
            ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer("ELEC").Id;
            ctx.Msg("CABLETRAY — vẽ tuyến máng/thang cáp.");
            BaoMau(ctx);
            HoiDiem();
        }

        /// <summary>
        /// Nói lại đủ bộ thông số của tuyến đang vẽ: loại, kích thước, hoàn thiện và cao độ đáy.
        /// </summary>
        private void BaoMau(Core.Commands.CommandContext ctx)
            => ctx.Msg($"CABLETRAY: {_mau.KindLabel}, {_mau.SizeLabel} mm, {TenHoanThien()}, {NhanCaoDo()}.");

        /// <summary>
        /// Unspecified gets fixed text instead of FinishLabel, so the summary says plainly that no
        /// finish was declared.
        /// </summary>
        private string TenHoanThien() => _mau.Finish == CableTrayFinish.Unspecified
            ? "chưa khai hoàn thiện"
            : _mau.FinishLabel;

        /// <summary>
        /// Only the start invert is read because the Z step always writes the same value to both
        /// ends; the format prints +300, -450 or 0.
        /// </summary>
        private string NhanCaoDo() => _mau.DeclaredStartInvertMm is { } z
            ? $"đáy tuyến {z:+0;-0;0} mm"
            : "CHƯA khai cao độ đáy";

        // Tiến trình

        private void HoiDiem()
        {
            // Clearing both text flags puts the host back into point and keyword mode; the prompt
            // changes once the first point exists.
            _buoc = Buoc.ChoDiem;
            ExpectsFreeText = false;
            ExpectsNumericText = false;
            Prompt = _diem.Count == 0
                ? "Chỉ điểm đầu tuyến hoặc [T=loại/W=bề rộng/H=chiều cao/V=hoàn thiện/Z=cao độ đáy/N=tên tuyến/L=nhãn]:"
                : "Điểm tiếp (Enter kết thúc, cần ≥2 điểm):";
        }

        /// <summary>
        /// Sets numeric mode and clears free-text mode, so exactly one of the two flags is on.
        /// </summary>
        private void HoiSo(string prompt)
        {
            ExpectsNumericText = true;
            ExpectsFreeText = false;
            Prompt = prompt;
        }

        /// <summary>
        /// Mirror of HoiSo: free-text mode on, numeric mode off.
        /// </summary>
        private void HoiChu(string prompt)
        {
            ExpectsFreeText = true;
            ExpectsNumericText = false;
            Prompt = prompt;
        }

        // Chữ tắt ↔ bản chất — CHỮ CÁI, không con số

        /// <summary>Chữ tắt của loại máng: M/K/T/L.</summary>
        private static string ChuLoai(CableTrayKind k) => k switch
        {
            CableTrayKind.Trunking => "M",
            CableTrayKind.Perforated => "K",
            CableTrayKind.Ladder => "T",
            CableTrayKind.WireMesh => "L",
            _ => "M",
        };

        /// <summary>Chữ hoàn thiện — K/N/S/I/C.</summary>
        private static string ChuHoanThien(CableTrayFinish f) => f switch
        {
            CableTrayFinish.PreGalvanized => "K",
            CableTrayFinish.HotDipGalvanized => "N",
            CableTrayFinish.PowderCoated => "S",
            CableTrayFinish.StainlessSteel => "I",
            _ => "C",
        };

        /// <summary>Số dương hữu hạn — máng có bề rộng 0 hay -300 là dữ liệu vô nghĩa.</summary>
        private static bool SoDuong(string t, out double v)
            => ElecNumberParser.TryDouble(t, out v) && double.IsFinite(v) && v > 0;

        /// <summary>
        /// A point clicked during a sub-step is dropped, not queued; the user must finish or Enter
        /// out of the sub-step first.
        /// </summary>
        public override Core.Commands.CommandResult OnPoint(Vec2 point, Core.Commands.CommandContext ctx)
        {
            if (_buoc != Buoc.ChoDiem)
                return Core.Commands.CommandResult.Continue;

            _diem.Add(point);
            // The rubber band always starts at the last picked point.
            RubberBandFrom = point;
            HoiDiem();
            return Core.Commands.CommandResult.Continue;
        }

        public override Core.Commands.CommandResult OnText(string text, Core.Commands.CommandContext ctx)
        {
            // Null input is treated as an empty string, and surrounding spaces are ignored.
            string t = (text ?? "").Trim();

            switch (_buoc)
            {
                // Each sub-step case returns, so the keyword switch below is reached only in
                // ChoDiem.
                case Buoc.ChoLoai:
                    {
                        // "L" ở đây là lưới, KHÔNG phải nhãn — nhãn đã có chữ "N".
                        CableTrayKind? k = t.ToUpperInvariant() switch
                        {
                            "M" => CableTrayKind.Trunking,
                            "K" => CableTrayKind.Perforated,
                            "T" => CableTrayKind.Ladder,
                            "L" => CableTrayKind.WireMesh,
                            _ => null,
                        };
                        // On bad input the state stays ChoLoai, so the next text is read as a kind
                        // again.
                        if (k is null) { ctx.Msg("Loại máng: gõ M, K, T hoặc L."); return Core.Commands.CommandResult.Continue; }
                        _mau.Kind = k.Value;
                        BaoMau(ctx);
                        HoiDiem();
                        return Core.Commands.CommandResult.Continue;
                    }

                // "C" maps back to Unspecified, which is how a declared finish is cleared.
                case Buoc.ChoHoanThien:
                    {
                        // Chữ cái, KHÔNG BAO GIỜ số: hoàn thiện có 5 giá trị, gõ "1" không kể hết.
                        CableTrayFinish? f = t.ToUpperInvariant() switch
                        {
                            "K" => CableTrayFinish.PreGalvanized,
                            "N" => CableTrayFinish.HotDipGalvanized,
                            "S" => CableTrayFinish.PowderCoated,
                            "I" => CableTrayFinish.StainlessSteel,
                            "C" => CableTrayFinish.Unspecified,
                            _ => null,
                        };
                        if (f is null) { ctx.Msg("Hoàn thiện: gõ K, N, S, I hoặc C."); return Core.Commands.CommandResult.Continue; }
                        _mau.Finish = f.Value;
                        BaoMau(ctx);
                        HoiDiem();
                        return Core.Commands.CommandResult.Continue;
                    }

                // SoDuong rejects zero, negatives, NaN and infinity, so "0" or "-300" leaves the
                // width unchanged and keeps asking.
                case Buoc.ChoRong:
                    if (!SoDuong(t, out double rong)) { ctx.Msg("Bề rộng máng là số mm dương. Ví dụ: 100, 200, 300, 600."); return Core.Commands.CommandResult.Continue; }
                    _mau.WidthMm = rong;
                    BaoMau(ctx); HoiDiem();
                    return Core.Commands.CommandResult.Continue;

                case Buoc.ChoCao:
                    if (!SoDuong(t, out double cao)) { ctx.Msg("Chiều cao thành máng là số mm dương. Ví dụ: 50, 75, 100."); return Core.Commands.CommandResult.Continue; }
                    _mau.HeightMm = cao;
                    BaoMau(ctx); HoiDiem();
                    return Core.Commands.CommandResult.Continue;

                // Unlike width and height, zero and negative values pass here; only unparseable or
                // non-finite input is refused.
                case Buoc.ChoCaoDo:
                    // Số âm HỢP LỆ — máng thường chạy dưới cốt sàn tầng.
                    if (!ElecNumberParser.TryDouble(t, out double dayDo) || !double.IsFinite(dayDo))
                        { ctx.Msg("Cao độ đáy tuyến là số mm so với cốt sàn tầng; số âm là bình thường (tuyến chạy dưới cốt sàn)."); return Core.Commands.CommandResult.Continue; }
                    // One value is written to both ends, so a route given -450 has the same invert
                    // at start and end.
                    _mau.DeclaredStartInvertMm = dayDo;
                    _mau.DeclaredEndInvertMm = dayDo;
                    BaoMau(ctx); HoiDiem();
                    return Core.Commands.CommandResult.Continue;

                // Empty input clears the label, which sends the tag back to automatic generation
                // at finish.
                case Buoc.ChoNhan:
                    _nhan = t;
                    _nhanTuDat = t.Length > 0;
                    if (_nhanTuDat) ctx.Msg("Nhãn tuyến = " + _nhan + ".");
                    HoiDiem();
                    return Core.Commands.CommandResult.Continue;

                case Buoc.ChoKhoangNhan:
                    {
                        // Parsing and any error message are left to NhanTuyenLenh.Doc, given a
                        // lambda that returns the TryDouble success flag and value as a tuple; on
                        // false the state stays ChoKhoangNhan.
                        if (!NhanTuyenLenh.Doc(t, x => (ElecNumberParser.TryDouble(x, out double p), p), ctx, out double kc))
                            return Core.Commands.CommandResult.Continue;
                        _khoangNhan = kc;
                        HoiDiem();
                        return Core.Commands.CommandResult.Continue;
                    }
            }

            // Bước điểm: nhận chữ tắt hoặc toạ độ.
            switch (t.ToUpperInvariant())
            {
                // Keywords are matched case-insensitively through ToUpperInvariant; "L" here means
                // label spacing, while inside ChoLoai it means a kind.
                case "T":
                    _buoc = Buoc.ChoLoai;
                    // The value in angle brackets is the current setting; Enter in a sub-step
                    // keeps it, because OnEnter only returns to HoiDiem.
                    HoiChu("Loại máng [M=máng cáp/K=khay đục lỗ/T=thang cáp/L=máng lưới] <" + ChuLoai(_mau.Kind) + ">:");
                    return Core.Commands.CommandResult.Continue;
                case "W":
                    _buoc = Buoc.ChoRong;
                    HoiSo($"Bề rộng máng (mm) <{_mau.WidthMm:0}>:");
                    return Core.Commands.CommandResult.Continue;
                case "H":
                    _buoc = Buoc.ChoCao;
                    HoiSo($"Chiều cao thành máng (mm) <{_mau.HeightMm:0}>:");
                    return Core.Commands.CommandResult.Continue;
                case "V":
                    _buoc = Buoc.ChoHoanThien;
                    HoiChu("Hoàn thiện [K=tôn mạ kẽm/N=mạ kẽm nhúng nóng/S=sơn tĩnh điện/I=inox/C=chưa khai] <" + ChuHoanThien(_mau.Finish) + ">:");
                    return Core.Commands.CommandResult.Continue;
                case "Z":
                    _buoc = Buoc.ChoCaoDo;
                    HoiSo("Cao độ đáy tuyến (mm so với cốt sàn tầng) <" + (_mau.DeclaredStartInvertMm is { } vs ? $"{vs:0}" : "chưa khai") + ">:");
                    return Core.Commands.CommandResult.Continue;
                case "N":
                    _buoc = Buoc.ChoNhan;
                    // Gợi ý kèm tiền tố theo loại máng đang vẽ.
                    HoiChu("Nhãn tuyến <" + (_nhanTuDat ? _nhan : TenTuDat(ctx)) + ">:");
                    return Core.Commands.CommandResult.Continue;
                case "L":
                    _buoc = Buoc.ChoKhoangNhan;
                    HoiSo(NhanTuyenLenh.PromptKhoangLap(_khoangNhan));
                    return Core.Commands.CommandResult.Continue;
            }

            // Any other text at the point step, including numbers, only gets this message and the
            // state stays ChoDiem.
            ctx.Msg("CABLETRAY: không nhận \"" + t + "\" ở bước này. Xem lại các chữ tắt trong ngoặc vuông.");
            return Core.Commands.CommandResult.Continue;
        }

        /// <summary>
        /// Tên đánh dấu máng theo đúng tiền tố của LOẠI đang vẽ — do <c>AecCableTray.TagPrefix</c>
        /// quyết định.
        /// </summary>
        private string TenTuDat(Core.Commands.CommandContext ctx)
        {
            // Tags of all active trays, compared ignoring case, so a tag differing only in letter
            // case still counts as taken.
            var daDung = new HashSet<string>(
                ctx.Document.ActiveEntities.OfType<AecCableTray>().Select(m => m.Tag), StringComparer.OrdinalIgnoreCase);
            string tientoố = AecCableTray.TagPrefix(_mau.Kind);

            // Returns the first free number, so gaps are reused: with PREFIX-1 and PREFIX-3 in use
            // it yields PREFIX-2. The loop ends because the set is finite.
            for (int i = 1; ; i++)
            {
                string ung = $"{tientoố}-{i}";
                if (!daDung.Contains(ung)) return ung;
            }
        }

        public override Core.Commands.CommandResult OnEnter(Core.Commands.CommandContext ctx)
        {
            // Enter ở bước phụ = để mặc mặc định và quay lại chọn điểm.
            if (_buoc != Buoc.ChoDiem)
            {
                // Enter at the label step also clears the label, so it returns to the generated
                // tag.
                if (_buoc == Buoc.ChoNhan) { _nhan = ""; _nhanTuDat = false; }
                HoiDiem();
                return Core.Commands.CommandResult.Continue;
            }

            // Fewer than two points cancels the command; the message appears only when exactly one
            // point was picked.
            if (_diem.Count < 2)
            {
                if (_diem.Count > 0) ctx.Msg("CABLETRAY: tuyến máng cần ít nhất 2 điểm.");
                return Core.Commands.CommandResult.Cancelled;
            }

            // Every setting is copied from _mau, so later edits to the template cannot change this
            // entity.
            var tray = new AecCableTray
            {
                // Chuyển bản sao danh sách điểm, không trỏ chung.
                Path = [.. _diem],
                Kind = _mau.Kind,
                WidthMm = _mau.WidthMm,
                HeightMm = _mau.HeightMm,
                Finish = _mau.Finish,
                DeclaredStartInvertMm = _mau.DeclaredStartInvertMm,
                DeclaredEndInvertMm = _mau.DeclaredEndInvertMm,
                Tag = _nhanTuDat ? _nhan : TenTuDat(ctx),
                LabelSpacingMm = _khoangNhan,
                LayerId = ctx.Document.GetOrCreateLayer("ELEC").Id,
                LevelId = ctx.Document.ActiveLevelId,
            };

            // Adds the entity as one undoable step under the command name.
            ctx.AddNewWithUndo(tray, Name);
            // PlanLengthMm is divided by 1000 to print metres, for example 12345 mm shows as 12.35
            // m.
            ctx.Msg($"CABLETRAY: tuyến {tray.Tag}, {tray.KindLabel}, {tray.SizeLabel} mm, dài {tray.PlanLengthMm / 1000.0:0.00} m.");

            // Cao độ đáy phải nói ra ngay lúc vẽ.
            ctx.Msg(tray.InvertDeclared
                ? $"Đáy tuyến {tray.DeclaredStartInvertMm!.Value:0} mm so với cốt sàn tầng."
                : "CHƯA khai cao độ đáy — MEPCLASH xếp tuyến này vào \"chưa dò được\", không phải \"sạch\". Gõ Z lúc vẽ để khai.");
            // Completed ends the command after one route; drawing another means starting the
            // command again.
            return Core.Commands.CommandResult.Completed;
        }
    }

    /// <summary>
    /// The trailing parameters default to null, 0 and ColdSupply, so callers may pass only the
    /// first four values.
    /// </summary>
    public sealed record DongChuGiai(
        LoaiDongChuGiai Loai,
        string Ten,
        string DonVi,
        string SoLuong,
        string? TenKhoi = null,
        int SoRuot = 0,
        PipeSystem He = PipeSystem.ColdSupply);
}
