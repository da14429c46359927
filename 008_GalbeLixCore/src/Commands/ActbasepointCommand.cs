/*
 * Holds a 0/1 switch in the drafting settings and, when it is set to 1 while a macro is being
 * recorded, appends a base-point step to that recording. The step carries the command engine's
 * last picked point. Typed input goes through OnText, which parses ON, OFF, 0 or 1;
 * RunActbasepoint then stores the value and inserts the marker only for 1, and Finish marks the
 * command as run and redraws. Enter or blank input only reports the current state. Invalid stored
 * values are read as DefaultEnabled by ResolveEnabled and written back by EnsureDefaults.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands
{
    // ACTBASEPOINT: chèn điểm mốc vào macro đang ghi bằng ACTRECORD. Với
    // ACTBASEPOINT = 1, đang ghi thì một bước base point được thêm vào macro;
    // khi phát, ACTPLAY dừng để hỏi base point mới rồi tịnh tiến các điểm sau
    // theo đó.
    public sealed class ActbasepointCommand : CadCommandBase
    {
        /// <summary>
        /// Used whenever the stored setting is neither 0 nor 1, so the feature reads as off by
        /// default.
        /// </summary>
        public const int DefaultEnabled = 0;

        public override string Name => "ACTBASEPOINT";

        public override void Start(CommandContext ctx)
        {
            // Uses the resolved value, so an invalid stored setting shows as 0 in the prompt
            // without being overwritten yet.
            var current = ResolveEnabled(ctx.Settings);
            Prompt = $"ACTBASEPOINT (0=off, 1=on, ON/OFF) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var trimmed = (text ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);
            // Rejected text returns Continue, so the command stays open and waits for another
            // answer.
            if (!TryParseInput(trimmed, out var parsed) || !IsValidEnabled(parsed))
            {
                ctx.Msg("ACTBASEPOINT: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            return RunActbasepoint(parsed, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("ACTBASEPOINT: đã hủy.");
            base.OnCancel(ctx);
        }

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        public static CommandResult Finish(CommandContext ctx)
        {
            // Runs after every accepted value, even when no marker could be inserted, so the
            // setting and the last-run flag are kept whether or not a recording is open.
            EnsureDefaults(ctx.Settings);
            ctx.Settings.ActbasepointLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunActbasepoint(CommandContext ctx)
        {
            return RunActbasepoint(ResolveEnabled(ctx.Settings), ctx);
        }

        public static CommandResult RunActbasepoint(int enabled, CommandContext ctx)
        {
            // Guard for direct callers passing any integer; OnText has already filtered its own
            // input.
            if (!IsValidEnabled(enabled))
            {
                ctx.Msg("ACTBASEPOINT: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.ActbasepointEnabled = enabled;
            // Only a value of 1 inserts a marker; setting 0 just stores the switch.
            if (enabled == 1) InsertMarker(ctx);
            return Finish(ctx);
        }

        // Mốc = điểm cuối cùng của command engine; 0,0 khi chưa chọn điểm nào.
        private static void InsertMarker(CommandContext ctx)
        {
            // Falls back to the origin when there is no engine or no point has been picked yet.
            var basePoint = ctx.Commands?.LastPoint ?? new Vec2(0, 0);
            // CaptureMarker refuses when no recording is open or a macro is replaying; the caller
            // still stores the setting afterwards.
            if (!ActionRecorder.CaptureMarker(ActionStep.ForBasePoint(basePoint.X, basePoint.Y), ctx))
            {
                ctx.Msg("ACTBASEPOINT: chưa ghi macro nên không chèn được base point — ACTRECORD 1 rồi chạy lại.");
                return;
            }

            // The marker was just appended, so the list count is its 1-based step number: with
            // four steps already recorded it reports step 5.
            var count = ActionRecorder.For(ctx.Settings).Steps.Count;
            var note = ctx.Commands?.LastPoint is null ? " (chưa chọn điểm nào nên lấy gốc 0,0)" : "";
            ctx.Msg($"ACTBASEPOINT: đã chèn base point {ContentFormat.Num(basePoint.X)},{ContentFormat.Num(basePoint.Y)} vào macro (bước {count}){note}.");
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            // Writes the default back, unlike ResolveEnabled, which only reads; a stored 7 becomes
            // 0 here.
            if (!IsValidEnabled(settings.ActbasepointEnabled))
                settings.ActbasepointEnabled = DefaultEnabled;
        }

        public static int ResolveEnabled(DraftingSettings settings)
        {
            return IsValidEnabled(settings.ActbasepointEnabled)
                ? settings.ActbasepointEnabled
                : DefaultEnabled;
        }

        public static bool TryParseInput(string input, out int enabled)
        {
            enabled = DefaultEnabled;
            if (string.IsNullOrWhiteSpace(input)) return false;
            var trimmed = input.Trim();

            // The words are matched case-insensitively, so "on" and "Off" work; the literal digits
            // are checked before any number parsing.
            if (trimmed.Equals("ON", StringComparison.OrdinalIgnoreCase) || trimmed == "1")
            {
                enabled = 1;
                return true;
            }

            if (trimmed.Equals("OFF", StringComparison.OrdinalIgnoreCase) || trimmed == "0")
            {
                enabled = 0;
                return true;
            }

            // Other integer spellings still count if they equal 0 or 1, such as "+1" or "01"; "2"
            // parses but fails the range check. The invariant culture is tried first, then the
            // current culture.
            return (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
                        || int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
                && IsValidEnabled(enabled);
        }

        public static bool IsValidEnabled(int enabled)
        {
            return enabled == 0 || enabled == 1;
        }

        public static string FormatEnabled(int enabled)
        {
            // Values other than 0 and 1 fall through to their plain invariant number text.
            return enabled switch
            {
                0 => "0 (off)",
                1 => "1 (on)",
                _ => enabled.ToString(CultureInfo.InvariantCulture)
            };
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            var enabled = ResolveEnabled(settings);
            // Shows the resolved value, so an invalid stored number appears as 0 (off).
            return $"ACTBASEPOINT hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), " +
                   $"lastRun={(settings.ActbasepointLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
            => $"ACTBASEPOINT = {ResolveEnabled(settings)} (1 chèn base point vào macro của ACTRECORD (xem ACTMANAGER)).";
    }
}
