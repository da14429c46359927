/*
 * Records the commands, typed values, Enters and picked points that pass through the command
 * engine into a step list, and replays such a list by feeding each step back into the same engine.
 * Recording state is kept per DraftingSettings instance in a ConditionalWeakTable, so it needs no
 * field on the settings object and does not keep that object alive. The capture methods append
 * only while recording and not replaying. Pause and base-point steps park the playback in
 * state.Suspended; Resume clears it, applies any new base-point offset and calls Run again from
 * the saved index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands
{
    // Trạng thái ghi/phát action macro cho một phiên. Gắn vào
    // DraftingSettings qua ConditionalWeakTable.
    public sealed class ActionRecorderState
    {
        /// <summary>
        /// Gate checked by every capture method; BeginRecording turns it on and DiscardRecording
        /// turns it off.
        /// </summary>
        public bool Recording { get; set; }

        // >0 khi đang phát macro (kể cả lồng nhau) — khi đó không ghi gì.
        public int ReplayDepth { get; set; }

        // Một ACTPLAY bị dừng ở mốc: Resume phát tiếp từ đó.
        public ActionMacroPlayback? Suspended { get; set; }

        /// <summary>
        /// Capture methods check this, so input submitted by a running macro is not added to an
        /// open recording.
        /// </summary>
        public bool Replaying => ReplayDepth > 0;

        /// <summary>
        /// One list per state, reused between recordings: BeginRecording and DiscardRecording clear
        /// it rather than replace it.
        /// </summary>
        public List<ActionStep> Steps { get; } = new();
    }

    // Ghi/phát "lệnh của rất nhiều lệnh". Ghi ở các điểm nhập input của
    // CommandEngine; phát bằng đúng engine ấy.
    public static class ActionRecorder
    {
        /// <summary>
        /// Play refuses to start when this many Run loops are already on the stack, which stops a
        /// macro that plays itself from recursing without end.
        /// </summary>
        public const int MaxNestedPlays = 8;

        /// <summary>
        /// GetOrCreateValue creates an empty, non-recording state the first time a settings
        /// instance is seen.
        /// </summary>
        public static ActionRecorderState For(DraftingSettings settings)
            => States.GetOrCreateValue(settings);

        public static bool IsRecording(DraftingSettings settings) => For(settings).Recording;

        // Kho của phiên, hoặc một kho mới ở thư mục ACTRECPATH (trống = mặc định).
        public static ActionMacroStore Store(CommandContext ctx)
            => ctx.ActionMacros ?? new ActionMacroStore(string.IsNullOrWhiteSpace(ctx.Settings.ActrecpathPath) ? null : ctx.Settings.ActrecpathPath);

        // Lệnh điều khiển trình ghi — phát lại không được tái diễn.
        public static bool IsRecorderCommand(string name)
            => !string.IsNullOrWhiteSpace(name) && RecorderCommands.Contains(HeadToken(name));

        public static void BeginRecording(CommandContext ctx)
        {
            var state = For(ctx.Settings);
            // A second ACTRECORD while recording keeps the existing steps instead of restarting.
            if (state.Recording)
            {
                ctx.Msg($"ACTRECORD: đang ghi rồi — {state.Steps.Count} bước. ACTSTOP để dừng và đặt tên.");
                return;
            }

            // Starting a recording also drops any paused playback, so a later Resume cannot
            // continue a macro paused before the recording began.
            state.Steps.Clear();
            state.Suspended = null;
            state.Recording = true;
            ctx.Msg("ACTRECORD: bắt đầu ghi macro — mọi lệnh, giá trị nhập và điểm chọn đều được lưu. ACTSTOP để dừng.");
        }

        public static void DiscardRecording(CommandContext ctx)
        {
            var state = For(ctx.Settings);
            if (!state.Recording)
            {
                ctx.Msg("ACTRECORD: không có bản ghi nào đang mở.");
                return;
            }

            // The count is taken before clearing, so the message can report how many steps were
            // thrown away.
            var count = state.Steps.Count;
            state.Recording = false;
            state.Steps.Clear();
            ctx.Msg($"ACTRECORD: đã bỏ bản ghi ({count} bước), chưa lưu macro nào.");
        }

        // ---- ghi ----

        public static void CaptureCommand(string raw, CommandContext ctx)
        {
            var state = For(ctx.Settings);
            // Unlike the other capture methods, this one filters on the typed command text itself,
            // so recorder commands never become steps.
            if (!state.Recording || state.Replaying) return;
            var text = (raw ?? "").Trim();
            // Example: "'actplay foo" has head token "actplay", which matches the recorder list
            // case-insensitively and is skipped.
            if (text.Length == 0 || IsRecorderCommand(text)) return;
            state.Steps.Add(ActionStep.ForCommand(text));
        }

        public static void CaptureText(string text, string? activeCommand, CommandContext ctx)
        {
            var state = For(ctx.Settings);
            // Input is filtered by the command that receives it, so answers typed into a recorder
            // command's prompt are dropped too. The text is stored untrimmed.
            if (!state.Recording || state.Replaying || IsRecorderCommand(activeCommand)) return;
            state.Steps.Add(ActionStep.ForText(text ?? ""));
        }

        public static void CaptureEnter(string? activeCommand, CommandContext ctx)
        {
            var state = For(ctx.Settings);
            if (!state.Recording || state.Replaying || IsRecorderCommand(activeCommand)) return;
            state.Steps.Add(ActionStep.ForEnter());
        }

        public static void CapturePoint(Vec2 point, string? activeCommand, CommandContext ctx)
        {
            var state = For(ctx.Settings);
            if (!state.Recording || state.Replaying || IsRecorderCommand(activeCommand)) return;
            state.Steps.Add(ActionStep.ForPoint(point.X, point.Y));
        }

        // Bước không tương ứng input (thông báo, dừng, base point). Không lọc
        // lệnh điều khiển.
        public static bool CaptureMarker(ActionStep step, CommandContext ctx)
        {
            // The boolean lets the caller tell the user that nothing was recorded; the step is
            // added without any recorder-command filter.
            var state = For(ctx.Settings);
            if (!state.Recording || state.Replaying) return false;
            state.Steps.Add(step);
            return true;
        }

        // ---- lệnh gọi macro theo tên ----

        public static bool RegisterMacroCommand(CommandEngine engine, string name)
        {
            var macroName = (name ?? "").Trim();
            // An invalid name, or a name already taken by any registered command, is refused, so a
            // saved macro cannot replace an existing command.
            if (!ActionMacroStore.IsValidName(macroName) || engine.IsRegistered(macroName)) return false;
            // The lambda captures macroName, so every instance the engine creates plays that same
            // macro.
            engine.Register(macroName, () => new ActplayCommand(macroName));
            return true;
        }

        // Đăng ký lệnh cho mọi macro đã lưu lúc khởi động; lỗi đọc kho bị bỏ
        // qua nên không bao giờ làm startup lỗi.
        public static int RegisterSavedMacros(CommandEngine engine, ActionMacroStore? store = null)
        {
            // Counts only names that were newly registered; if listing or registration throws, the
            // names registered so far stay and their count is returned.
            var count = 0;
            try
            {
                foreach (var name in (store ?? new ActionMacroStore(null)).ListNames())
                    if (RegisterMacroCommand(engine, name)) count++;
            }
            catch (Exception)
            {
            }

            return count;
        }

        // ---- phát ----

        // Phát từ đầu.
        public static void Play(ActionMacro macro, CommandContext ctx)
        {
            var state = For(ctx.Settings);
            // Checks run in this order: engine present, nesting below the limit, then at least one
            // step.
            if (ctx.Commands is null)
            {
                ctx.Msg("ACTPLAY: chưa có command engine nên không phát được macro.");
                return;
            }

            if (state.ReplayDepth >= MaxNestedPlays)
            {
                ctx.Msg($"ACTPLAY: macro lồng quá {MaxNestedPlays} lớp — dừng để tránh gọi vòng.");
                return;
            }

            if (macro.Steps.Count == 0)
            {
                ctx.Msg($"ACTPLAY: macro '{macro.Name}' rỗng, không có bước nào để phát.");
                return;
            }

            // Playing from the beginning discards any paused playback; the new playback starts at
            // index 0 with a zero offset.
            state.Suspended = null;
            Run(new ActionMacroPlayback { Macro = macro }, ctx);
        }

        // Chạy tiếp sau khi dừng ở mốc. `value` là câu trả lời nguyên gốc: ở
        // mốc base point thì là toạ độ gốc mới (các điểm sau dời theo nó), ở
        // mốc thường thì bị bỏ đi.
        public static void Resume(string value, CommandContext ctx)
        {
            var state = For(ctx.Settings);
            var playback = state.Suspended;
            if (playback is null)
            {
                ctx.Msg("ACTPLAY: không có macro nào đang tạm dừng.");
                return;
            }

            var input = (value ?? "").Trim();
            // Only a base-point pause uses the answer. Example: a recorded base of 10,5 and an
            // answer of 12,8 give an offset of 2,3, so a recorded point 20,20 is submitted as
            // 22,23.
            if (playback.WaitingBasePoint && input.Length > 0)
            {
                if (!CoordinateParser.TryParse(input, null, null, out var basePoint))
                {
                    // Returning here leaves Suspended set, so the user can run ACTPLAY again and
                    // give another answer.
                    ctx.Msg($"ACTPLAY: '{input}' không phải toạ độ. Chạy ACTPLAY rồi nhập lại, hoặc Enter để dùng điểm đã ghi.");
                    return;
                }

                playback.OffsetX = basePoint.X - playback.RecordedBaseX;
                playback.OffsetY = basePoint.Y - playback.RecordedBaseY;
                ctx.Msg($"ACTPLAY: base point mới {Num(basePoint.X)},{Num(basePoint.Y)} — các điểm ghi sau đó dời {Num(playback.OffsetX)},{Num(playback.OffsetY)}.");
            }
            else if (playback.WaitingBasePoint)
            {
                // Enter keeps the current offset, which is zero unless an earlier base point in
                // this playback changed it.
                ctx.Msg("ACTPLAY: dùng base point đã ghi.");
            }
            else if (input.Length > 0)
            {
                ctx.Msg($"ACTPLAY: mốc ACTUSERINPUT không nhận giá trị — '{input}' bị bỏ qua, macro chạy tiếp.");
            }

            // Must be cleared before Run, because Run stops after any step that finds Suspended
            // non-null.
            state.Suspended = null;
            playback.WaitingBasePoint = false;
            Run(playback, ctx);
        }

        private static void Run(ActionMacroPlayback playback, CommandContext ctx)
        {
            var state = For(ctx.Settings);
            var engine = ctx.Commands!;
            var steps = playback.Macro.Steps;
            // Raised before any step is submitted so every capture method ignores the replayed
            // input; the finally block lowers it on every exit.
            state.ReplayDepth++;
            // Each call to Run, including every resumed segment, forms its own undo group named
            // after the macro.
            ctx.Undo.BeginGroup();
            try
            {
                while (playback.NextIndex < steps.Count)
                {
                    // The index advances before the step runs, so messages show the 1-based step
                    // number and a later Resume starts after the marker.
                    var step = steps[playback.NextIndex++];
                    switch (step.Kind)
                    {
                        case ActionStepKind.Command:
                            // An unknown command ends the playback without suspending it, so it
                            // cannot be resumed.
                            if (!engine.TryStart(step.Text, ctx))
                            {
                                ctx.Msg($"ACTPLAY: dừng ở bước {playback.NextIndex} — ZalleTia không có lệnh '{step.Text}'.");
                                return;
                            }
                            break;
                        case ActionStepKind.Text:
                            engine.SubmitText(step.Text, ctx);
                            break;
                        case ActionStepKind.Enter:
                            engine.SubmitEnter(ctx);
                            break;
                        case ActionStepKind.Point:
                            // Only point steps are shifted by the base-point offset; coordinates
                            // entered as text are replayed unchanged.
                            engine.SubmitPoint(new Vec2(step.X + playback.OffsetX, step.Y + playback.OffsetY), ctx);
                            break;
                        case ActionStepKind.Message:
                            ctx.Msg("ACTPLAY: " + step.Text);
                            break;
                        case ActionStepKind.Pause:
                            playback.PausePrompt = step.Text;
                            // Suspend cancels the command that is waiting for input before it
                            // stores the playback.
                            Suspend(playback, ctx, engine);
                            ctx.Msg($"ACTPLAY: tạm dừng ở bước {playback.NextIndex} — {FormatPausePrompt(step.Text)}");
                            ctx.Msg("ACTPLAY: làm phần của bạn rồi chạy ACTPLAY (nút Play) để chạy tiếp.");
                            return;
                        case ActionStepKind.BasePoint:
                            // The recorded point is kept so that Resume can turn the user's new
                            // base point into an offset.
                            playback.WaitingBasePoint = true;
                            playback.RecordedBaseX = step.X;
                            playback.RecordedBaseY = step.Y;
                            Suspend(playback, ctx, engine);
                            ctx.Msg($"ACTPLAY: chờ base point ở bước {playback.NextIndex} — đã ghi {Num(step.X)},{Num(step.Y)}.");
                            ctx.Msg("ACTPLAY: chạy ACTPLAY rồi nhập toạ độ điểm gốc mới; Enter suông = dùng điểm đã ghi.");
                            return;
                    }

                    // A nested macro stopped at a marker: this run stops too, so the paused
                    // playback stays the one that Resume continues.
                    if (state.Suspended is not null) return;
                }

                // Reached only when every step has run without a stop.
                ctx.Msg($"ACTPLAY: đã phát '{playback.Macro.Name}' — {steps.Count} bước.");
            }
            finally
            {
                // The finally block also closes the undo group and redraws when a step throws.
                state.ReplayDepth--;
                ctx.Undo.EndGroup("ACTPLAY " + playback.Macro.Name);
                ctx.Redraw();
            }
        }

        // Hủy lệnh đang chờ input rồi giữ phần còn lại để phát tiếp.
        private static void Suspend(ActionMacroPlayback playback, CommandContext ctx, CommandEngine engine)
        {
            // The active command is cancelled because the macro will not supply its pending input
            // while paused.
            if (engine.Active is not null) engine.Cancel(ctx);
            For(ctx.Settings).Suspended = playback;
        }

        // ---- hiển thị ----

        // Dòng cho ACTMANAGER; rỗng thì một dòng báo.
        public static IReadOnlyList<string> FormatMacroList(ActionMacroStore store)
        {
            var names = store.ListNames();
            if (names.Count == 0) return new[] { "chưa có action macro nào — ACTRECORD 1 để ghi, ACTSTOP để lưu." };
            var current = store.CurrentName;
            var lines = new List<string>(names.Count);
            foreach (var name in names)
            {
                // A macro that fails to load is listed with 0 steps rather than left out.
                var steps = store.TryLoad(name, out var macro) ? macro!.Steps.Count : 0;
                // The current macro is marked with " *", matched case-insensitively.
                var mark = string.Equals(name, current, StringComparison.OrdinalIgnoreCase) ? " *" : "";
                lines.Add($"{name} — {steps} bước{mark}");
            }

            return lines;
        }

        public static string FormatPausePrompt(string? prompt)
            => string.IsNullOrWhiteSpace(prompt) ? "chờ người dùng nhập" : prompt!.Trim();

        public static string HeadToken(string text)
        {
            var value = (text ?? "").Trim();
            // A leading apostrophe is dropped before the split, and only a space ends the token,
            // so " 'ACTPLAY box" gives "ACTPLAY".
            if (value.StartsWith('\'')) value = value[1..].Trim();
            var space = value.IndexOf(' ');
            return space < 0 ? value : value[..space];
        }

        /// <summary>
        /// Up to four decimals in invariant format: 1.23456 prints "1.2346" and 2.0 prints "2".
        /// </summary>
        private static string Num(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

        /// <summary>
        /// Case-insensitive, so these names typed in lower case are matched too.
        /// </summary>
        private static readonly HashSet<string> RecorderCommands = new(StringComparer.OrdinalIgnoreCase)
        {
            "ACTRECORD", "ACTSTOP", "ACTMANAGER", "ACTPLAY", "ACTUSERINPUT",
            "ACTUSERMESSAGE", "ACTBASEPOINT", "ACTPATH", "ACTRECPATH", "ACTUI",
            "ACTRECORDMODE", "ACTRECORDERSTATE", "MACROTRACE"
        };

        /// <summary>
        /// Keyed weakly on the settings object, so a state entry goes away with its settings.
        /// </summary>
        private static readonly ConditionalWeakTable<DraftingSettings, ActionRecorderState> States = new();
    }
}
