/*
 * Lets the user save, restore, delete and list named views. A named view is a camera position
 * (target, scale and orbit angles) stored by name in the document's NamedViews map. Input runs as
 * a small state machine. Start resets to the option phase, and OnText parses an option word with
 * an optional name. If the name is missing, the command waits for it, and saving over an existing
 * name first waits for a Y/N answer. SaveView, RestoreView and DeleteView each push exactly one
 * LambdaUndo entry, while Capture and Apply convert between the camera and NamedViewState.
 */
using System;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.ScriptCad;
using GalbeLix.Core.Undo;
using GalbeLix.Core.View;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// Trạng thái một named view — chỉ vị trí/phóng khung nhìn, không chạm bản vẽ.
    /// </summary>
    public readonly record struct NamedViewState(
        double TargetX, double TargetY, double Scale,
        double OrbitYawDeg, double OrbitPitchDeg);

    /// <summary>
    /// VIEW — quản lý named view của bản vẽ.
    ///
    /// Khung nhìn lưu trong bản vẽ. Save và Delete đều hoàn tác được qua Undo
    /// đúng một entry, kể cả khi ghi đè một named view đã có sẵn.
    /// </summary>
    public sealed class NamedViewCommand : CadCommandBase
    {
        /// <summary>
        /// The phase decides how OnText and OnEnter read the next line; it leaves Option only after
        /// an option without a name, a Save on an existing name, or a '?' when _hoiMauKhiLiet is
        /// set.
        /// </summary>
        private enum Phase
        {
            /// <summary>Chờ lựa chọn.</summary>
            Option,
            /// <summary>Đã chọn S/R/D, chờ gõ tên.</summary>
            Name,
            /// <summary>VIEW Save: 'tên' đã tồn tại — chờ đồng ý ghi đè.</summary>
            XacNhanGhiDe,
            /// <summary>Đã gõ '?', chờ mẫu tên để liệt kê.</summary>
            MauLiet
        }

        public override string Name => "VIEW";

        private Phase _phase = Phase.Option;
        /// <summary>
        /// Holds the option letter chosen without a name, so the typed name in the Name phase goes
        /// to the right action.
        /// </summary>
        private char _pending;

        /// <summary>Bật thì '?' hỏi mẫu tên trước khi liệt kê.</summary>
        private readonly bool _hoiMauKhiLiet;

        /// <summary>Tên view vừa lưu, còn đang chờ đồng ý ghi đè trả lời Y/N.</summary>
        private string _tenGhiDe = "";

        /// <summary>
        /// When hoiMauKhiLiet is true, a bare '?' first asks for a name pattern; otherwise '?' is
        /// parsed as the list option and lists every view.
        /// </summary>
        public NamedViewCommand(bool hoiMauKhiLiet = false)
        {
            _hoiMauKhiLiet = hoiMauKhiLiet;
        }

        /// <summary>
        /// Resets all per-run state, so a reused instance starts at the option prompt with no
        /// pending letter or overwrite name.
        /// </summary>
        public override void Start(CommandContext ctx)
        {
            _phase = Phase.Option;
            _pending = '\0';
            _tenGhiDe = "";
            ExpectsFreeText = true;
            Prompt = "VIEW [S(ave)/R(estore)/D(elete)] <Enter = liệt kê>:";
            ctx.Msg("VIEW — named view (S lưu, R khôi phục, D xóa, Enter liệt kê).");
        }

        /// <summary>
        /// A bare Enter depends on the phase: it re-asks for a name, keeps the old view during
        /// confirmation (the N default), lists with '*' in the pattern phase, and otherwise lists
        /// all views.
        /// </summary>
        public override CommandResult OnEnter(CommandContext ctx)
        {
            if (_phase == Phase.Name)
            {
                ctx.Msg("VIEW: cần tên view.");
                return CommandResult.Continue;
            }
            if (_phase == Phase.XacNhanGhiDe)
                return GiuViewCu(ctx);
            if (_phase == Phase.MauLiet)
                return ListViews(ctx, "*");
            return ListViews(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var input = text.Trim();
            // Whitespace-only input is handled exactly like Enter.
            if (input.Length == 0) return OnEnter(ctx);

            // Trả lời Y/N để ghi đè hoặc giữ view cũ.
            if (_phase == Phase.XacNhanGhiDe)
            {
                // Y, YES, C, CO and CÓ are accepted in any case; every other answer keeps the old
                // view and ends the command.
                var key = input.ToUpperInvariant();
                if (key == "Y" || key == "YES" || key == "C" || key == "CO" || key == "CÓ")
                    return SaveView(_tenGhiDe, ctx);
                return GiuViewCu(ctx);
            }

            // Đang chờ tên: tên luôn được giữ nguyên.
            if (_phase == Phase.Name)
                return Execute(_pending, input, ctx);

            if (_phase == Phase.MauLiet)
                return ListViews(ctx, input);

            // This check has to come before TryParseOption, which would otherwise read '?' as the
            // list option.
            if (_hoiMauKhiLiet && input == "?")
            {
                _phase = Phase.MauLiet;
                Prompt = "Tên khung nhìn cần liệt kê <*>:";
                return CommandResult.Continue;
            }

            // For example, 'S front view' gives option 'S' and name 'front view', while 'S' alone
            // gives an empty name.
            if (!TryParseOption(input, out char option, out string name))
            {
                ctx.Msg("VIEW: dùng S (Save), R (Restore), D (Delete) hoặc Enter để liệt kê.");
                return CommandResult.Continue;
            }

            if (option == 'L') return ListViews(ctx);

            // An option without a name is remembered, and the next non-empty line supplies the
            // name.
            if (name.Length == 0)
            {
                _pending = option;
                _phase = Phase.Name;
                // The fallback prompt is for 'D', because 'L' has already returned above.
                Prompt = option switch
                {
                    'S' => "Tên view để lưu:",
                    'R' => "Tên view để khôi phục:",
                    _ => "Tên view để xóa:"
                };
                return CommandResult.Continue;
            }

            return Execute(option, name, ctx);
        }

        /// <summary>
        /// Save goes through HoiRoiLuu so an existing name is confirmed first; Restore and Delete
        /// act at once.
        /// </summary>
        private CommandResult Execute(char option, string name, CommandContext ctx)
            => option switch
            {
                'S' => HoiRoiLuu(name, ctx),
                'R' => RestoreView(name, ctx),
                'D' => DeleteView(name, ctx),
                _ => ListViews(ctx)
            };

        /// <summary>
        /// VIEW Save trên tên đã tồn tại: hỏi trước khi ghi đè (mặc định không).
        /// Tên mới thì lưu luôn.
        /// </summary>
        private CommandResult HoiRoiLuu(string rawName, CommandContext ctx)
        {
            var name = rawName.Trim();
            // An empty name is passed on so SaveView reports it and keeps the command open; a new
            // name is saved without asking.
            if (name.Length == 0 || !ctx.Document.NamedViews.ContainsKey(name))
                return SaveView(name, ctx);

            // The name is kept so the later Y/N answer or a bare Enter can refer to it.
            _tenGhiDe = name;
            _phase = Phase.XacNhanGhiDe;
            Prompt = $"View '{name}' đã có. Thay thế? [Y=có/N=không] <N>:";
            return CommandResult.Continue;
        }

        /// <summary>Giữ view cũ — cũng là kết quả mặc định khi gõ Enter trần.</summary>
        private CommandResult GiuViewCu(CommandContext ctx)
        {
            // Reached on any non-yes answer or a bare Enter during confirmation; the document and
            // undo stack are untouched.
            ctx.Msg($"VIEW: giữ nguyên view '{_tenGhiDe}', không ghi đè.");
            return CommandResult.Completed;
        }

        /// <summary>Một dòng gõ thành option (tự thân + tên đi kèm), false nếu không.</summary>
        public static bool TryParseOption(string input, out char option, out string name)
        {
            option = '\0';
            name = "";

            // At most two parts are made, so spaces inside the name survive; only a space
            // character separates the option word from the name.
            var parts = input.Trim().Split(new[] { ' ' }, 2);
            var word = parts[0];
            var rest = parts.Length > 1 ? parts[1].Trim() : "";

            // Option words match in any case; '?' and LIST map to 'L', and any other word leaves
            // '\0' so the method returns false.
            option = word.ToUpperInvariant() switch
            {
                "SAVE" or "S" => 'S',
                "RESTORE" or "R" => 'R',
                "DELETE" or "D" => 'D',
                "LIST" or "?" or "L" => 'L',
                _ => '\0'
            };
            if (option == '\0') return false;

            name = rest;
            return true;
        }

        public static NamedViewState Capture(Camera2D camera)
            => new(camera.Target.X, camera.Target.Y, camera.Scale,
                camera.OrbitYawDeg, camera.OrbitPitchDeg);

        /// <summary>
        /// The stored scale is clamped into the camera's MinScale..MaxScale range, so a restored
        /// view can have a different scale than the one saved.
        /// </summary>
        public static void Apply(NamedViewState state, Camera2D camera)
        {
            camera.Target = new Vec2(state.TargetX, state.TargetY);
            // Scale trong file có thể xuất phát từ bản vẽ khác giới hạn zoom khác.
            camera.Scale = System.Math.Clamp(state.Scale, camera.MinScale, camera.MaxScale);
            camera.OrbitYawDeg = state.OrbitYawDeg;
            camera.OrbitPitchDeg = state.OrbitPitchDeg;
        }

        /// <summary>
        /// Only target and scale are printed; the orbit angles are left out.
        /// </summary>
        public static string FormatState(NamedViewState state)
            => $"tâm ({ContentFormat.Num(state.TargetX)}, {ContentFormat.Num(state.TargetY)}), " +
               $"scale {ContentFormat.Num(state.Scale)}";

        /// <summary>
        /// Overwrites an existing view without asking; the question is asked only on the HoiRoiLuu
        /// path.
        /// </summary>
        public static CommandResult SaveView(string rawName, CommandContext ctx)
        {
            var name = rawName.Trim();
            if (name.Length == 0)
            {
                ctx.Msg("VIEW Save: cần tên view.");
                return CommandResult.Continue;
            }

            var views = ctx.Document.NamedViews;
            // The prior state is read before writing, so undo puts an overwritten view back
            // instead of deleting the name, all in one undo entry.
            bool had = views.TryGetValue(name, out var prior);
            var state = Capture(ctx.Camera);

            views[name] = state;
            ctx.Undo.Push(new LambdaUndo("VIEW",
                () => { if (had) views[name] = prior; else views.Remove(name); },
                () => views[name] = state));

            ctx.Msg($"VIEW: đã lưu '{name}' — {FormatState(state)}.");
            return CommandResult.Completed;
        }

        public static CommandResult RestoreView(string rawName, CommandContext ctx)
        {
            var name = rawName.Trim();
            // An unknown or empty name ends the command instead of re-prompting.
            if (!ctx.Document.NamedViews.TryGetValue(name, out var target))
            {
                ctx.Msg($"VIEW: không có view '{name}'. Enter để xem danh sách.");
                return CommandResult.Completed;
            }

            // The camera is captured before the jump so undo can return to it; undo and redo
            // redraw themselves because they run outside this method.
            var before = Capture(ctx.Camera);
            var camera = ctx.Camera;
            Apply(target, camera);
            ctx.Undo.Push(new LambdaUndo("VIEW",
                () => { Apply(before, camera); ctx.Redraw(); },
                () => { Apply(target, camera); ctx.Redraw(); }));

            ctx.Msg($"VIEW: khôi phục '{name}' — {FormatState(target)}.");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult DeleteView(string rawName, CommandContext ctx)
        {
            var name = rawName.Trim();
            var views = ctx.Document.NamedViews;
            // The removed state is held so undo can reinsert it under the same name.
            if (!views.TryGetValue(name, out var prior))
            {
                ctx.Msg($"VIEW: không có view '{name}'. Enter để xem danh sách.");
                return CommandResult.Completed;
            }

            views.Remove(name);
            ctx.Undo.Push(new LambdaUndo("VIEW",
                () => views[name] = prior,
                () => views.Remove(name)));

            ctx.Msg($"VIEW: đã xóa '{name}'.");
            return CommandResult.Completed;
        }

        public static CommandResult ListViews(CommandContext ctx) => ListViews(ctx, "*");

        /// <summary>
        /// Keeps the names for which MauTen.Khop accepts the pattern and sorts them
        /// case-insensitively; an empty or whitespace pattern means '*'.
        /// </summary>
        public static CommandResult ListViews(CommandContext ctx, string mau)
        {
            var views = ctx.Document.NamedViews;
            if (views.Count == 0)
            {
                ctx.Msg("VIEW: chưa có named view nào. Dùng 'S tên' để lưu view hiện tại.");
                return CommandResult.Completed;
            }

            var pattern = string.IsNullOrWhiteSpace(mau) ? "*" : mau.Trim();
            var matches = views.Keys
                .Where(n => MauTen.Khop(pattern, n))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (matches.Count == 0)
            {
                ctx.Msg($"VIEW: không có khung nhìn nào khớp \"{pattern}\".");
                return CommandResult.Completed;
            }

            // With '*', the header shows the total count; with any other pattern, it shows matches
            // over total, such as '2/5'.
            ctx.Msg(pattern == "*"
                ? $"VIEW: {views.Count} named view (lưu trong bản vẽ)."
                : $"VIEW: {matches.Count}/{views.Count} named view khớp \"{pattern}\".");
            foreach (var entry in matches)
                ctx.Msg($"  {entry} — {FormatState(views[entry])}");
            return CommandResult.Completed;
        }
    }
}
