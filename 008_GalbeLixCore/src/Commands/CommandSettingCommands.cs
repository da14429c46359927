/*
 * Four commands that read and write attribute-related values in the drafting settings. ATTIPE,
 * ATTMODE and ATTMULTI share one shape: each keeps an integer in a fixed range, shows the current
 * value in its prompt and accepts a typed number. On success each stores the number, sets its own
 * lastRun flag, reports the value and asks for a redraw. A bare Enter only reports, and a stored
 * value outside the range counts as the default and is written back when the value is reported or
 * finished. ATTREQ instead holds a boolean set by ON, OFF, TOGGLE, 1 or 0.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// ATTIPE setting (in-place attribute editor, 0-1) plus lastRun status.
    /// </summary>
    public sealed class AttipeCommand : CadCommandBase
    {
        /// <summary>
        /// DefaultCount replaces any stored value outside MinCount to MaxCount; for ATTIPE that is
        /// 0 in the range 0 to 1.
        /// </summary>
        public const int DefaultCount = 0;
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override string Name => "ATTIPE";

        public override void Start(CommandContext ctx)
        {
            // ResolveCount only reads, so showing the prompt never changes a stored out-of-range
            // value.
            var current = ResolveCount(ctx.Settings);
            Prompt = "ATTIPE (trình soạn thuộc tính tại chỗ 0-1) <" + current + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // Null text is treated as empty, and empty input behaves like a bare Enter.
            var typed = (text ?? "").Trim();
            if (string.IsNullOrEmpty(typed)) return OnEnter(ctx);
            if (TryParseCount(typed, out var count))
            {
                // TryParseCount has already checked the range, so only valid values reach the
                // setting.
                ctx.Settings.AttipeCount = count;
                return Finish(ctx);
            }
            // Invalid input leaves the setting untouched and returns Continue, so another value
            // can be typed.
            ctx.Msg("ATTIPE: trình soạn thuộc tính tại chỗ phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("ATTIPE: đã hủy.");
            base.OnCancel(ctx);
        }

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            // EnsureDefaults may write back here: a stored AttipeCount of 5 becomes 0 before the
            // status is shown.
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            // lastRun is set on every successful finish, even when the typed value equals the one
            // already stored.
            ctx.Settings.AttipeLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunAttipe(CommandContext ctx)
        {
            // Re-applies the current value, or the default if the stored one is out of range. This
            // marks lastRun and reports exactly as if the value had been typed.
            return RunAttipe(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunAttipe(int count, CommandContext ctx)
        {
            // Callers may pass any integer, so the range is checked here rather than relying on
            // TryParseCount.
            if (!IsValidCount(count))
            {
                ctx.Msg("ATTIPE: trình soạn thuộc tính tại chỗ phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }
            ctx.Settings.AttipeCount = count;
            return Finish(ctx);
        }

        /// <summary>
        /// Unlike ResolveCount, this repairs the stored value itself instead of only substituting
        /// the default in a result.
        /// </summary>
        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.AttipeCount)) settings.AttipeCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            return IsValidCount(settings.AttipeCount) ? settings.AttipeCount : DefaultCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;
            var trimmed = input.Trim();
            // Invariant culture is tried first and the current culture second.
            // NumberStyles.Integer allows surrounding whitespace and a leading sign, so "+1"
            // parses to 1.
            if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count)
                && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out count))
                return false;
            // A number that parses but is out of range, such as 2, still returns false, with count
            // left at 2.
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

        public static string FormatStatus(DraftingSettings settings)
        {
            // The status shows the resolved count, not a raw out-of-range stored value.
            return "ATTIPE hiện tại: count=" + ResolveCount(settings) + ", lastRun=" + (settings.AttipeLastRun ? "true" : "false");
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return "ATTIPE = " + ResolveCount(settings) + ".";
        }
    }

    /// <summary>
    /// Attribute display mode. This is one shared setting for screen and plot output.
    /// </summary>
    public sealed class AttmodeCommand : CadCommandBase
    {
        /// <summary>
        /// The range is 0 to 2 with default 1, so ATTMODE is the only one of the three counts whose
        /// default is not 0.
        /// </summary>
        public const int DefaultCount = 1;
        public const int MinCount = 0;
        public const int MaxCount = 2;

        public override string Name => "ATTMODE";

        public override void Start(CommandContext ctx)
        {
            var current = ResolveCount(ctx.Settings);
            Prompt = "ATTMODE (chế độ hiển thị thuộc tính 0=tắt 1=bình thường 2=bật) <" + current + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var typed = (text ?? "").Trim();
            if (string.IsNullOrEmpty(typed)) return OnEnter(ctx);
            if (TryParseCount(typed, out var count))
            {
                // This follows the same flow as ATTIPE: a valid number is stored, then Finish sets
                // AttmodeLastRun and reports.
                ctx.Settings.AttmodeCount = count;
                return Finish(ctx);
            }
            ctx.Msg("ATTMODE: chế độ hiển thị thuộc tính phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("ATTMODE: đã hủy.");
            base.OnCancel(ctx);
        }

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            // An out-of-range AttmodeCount, such as -1, is rewritten to 1 here before the status
            // is shown.
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.AttmodeLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunAttmode(CommandContext ctx)
        {
            return RunAttmode(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunAttmode(int count, CommandContext ctx)
        {
            // This is the same range guard as RunAttipe, with limits 0 to 2.
            if (!IsValidCount(count))
            {
                ctx.Msg("ATTMODE: chế độ hiển thị thuộc tính phải là số nguyên từ 0 đến 2.");
                return CommandResult.Continue;
            }
            ctx.Settings.AttmodeCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.AttmodeCount)) settings.AttmodeCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            return IsValidCount(settings.AttmodeCount) ? settings.AttmodeCount : DefaultCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;
            var trimmed = input.Trim();
            // Uses the same two-culture parse as ATTIPE; 3 parses but fails the 0 to 2 range, so
            // the method returns false.
            if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count)
                && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out count))
                return false;
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

        public static string FormatStatus(DraftingSettings settings)
        {
            return "ATTMODE hiện tại: count=" + ResolveCount(settings) + ", lastRun=" + (settings.AttmodeLastRun ? "true" : "false");
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            // The message mentions ATTDISP, but this method only builds text; the value it reports
            // is AttmodeCount.
            return "ATTMODE = " + ResolveCount(settings) + " (cùng MỘT công tắc với ATTDISP, áp cho màn hình và bản in).";
        }
    }

    /// <summary>
    /// Multi-line attribute setting.
    /// </summary>
    public sealed class AttmultiCommand : CadCommandBase
    {
        /// <summary>
        /// The range is 0 to 1 with default 0, the same limits as ATTIPE.
        /// </summary>
        public const int DefaultCount = 0;
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override string Name => "ATTMULTI";

        public override void Start(CommandContext ctx)
        {
            var current = ResolveCount(ctx.Settings);
            Prompt = "ATTMULTI (thuộc tính nhiều dòng 0-1) <" + current + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var typed = (text ?? "").Trim();
            if (string.IsNullOrEmpty(typed)) return OnEnter(ctx);
            if (TryParseCount(typed, out var count))
            {
                // The parsed value goes into AttmultiCount; Finish then sets AttmultiLastRun and
                // reports.
                ctx.Settings.AttmultiCount = count;
                return Finish(ctx);
            }
            ctx.Msg("ATTMULTI: thuộc tính nhiều dòng phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("ATTMULTI: đã hủy.");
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
            EnsureDefaults(ctx.Settings);
            ctx.Settings.AttmultiLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunAttmulti(CommandContext ctx)
        {
            return RunAttmulti(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunAttmulti(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("ATTMULTI: thuộc tính nhiều dòng phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }
            ctx.Settings.AttmultiCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            // An out-of-range AttmultiCount, such as 3, is reset to 0.
            if (!IsValidCount(settings.AttmultiCount)) settings.AttmultiCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            return IsValidCount(settings.AttmultiCount) ? settings.AttmultiCount : DefaultCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;
            var trimmed = input.Trim();
            // Uses the same two-culture parse as the other count commands; only 0 and 1 pass the
            // range check.
            if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count)
                && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out count))
                return false;
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

        public static string FormatStatus(DraftingSettings settings)
        {
            return "ATTMULTI hiện tại: count=" + ResolveCount(settings) + ", lastRun=" + (settings.AttmultiLastRun ? "true" : "false");
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return "ATTMULTI = " + ResolveCount(settings) + ".";
        }
    }

    /// <summary>
    /// Attribute-require setting.
    /// </summary>
    public sealed class AttReqCommand : CadCommandBase
    {
        public override string Name => "ATTREQ";

        public override void Start(CommandContext ctx)
        {
            Prompt = "ATTREQ [ON/OFF/TOGGLE] <ON>:";
            ctx.Msg("ATTREQ hiện tại: " + FormatAttReq(ctx.Settings.AttReq));
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var typed = text.Trim();
            // Empty input returns Continue with no message, so the prompt stays open.
            if (typed.Length == 0) return CommandResult.Continue;
            // The current value is passed in so that TOGGLE can flip it.
            if (!TryParseInput(typed, ctx.Settings.AttReq, out var value))
            {
                ctx.Msg("ATTREQ: dùng ON, OFF, TOGGLE, hoặc 1/0.");
                return CommandResult.Continue;
            }
            return SetAttReq(value, ctx);
        }

        public static CommandResult SetAttReq(bool attReq, CommandContext ctx)
        {
            // Any bool is accepted. Unlike the count commands, ATTREQ has no range check and no
            // lastRun flag.
            ctx.Settings.AttReq = attReq;
            ctx.Msg("ATTREQ: " + FormatAttReq(attReq));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static bool TryParseInput(string input, bool current, out bool attReq)
        {
            // attReq starts as current, so a failed parse hands back the unchanged value.
            attReq = current;
            if (input.Length == 0) return false;
            // Words match case-insensitively, but only the exact digits 1 and 0 are accepted, so
            // "on" works and "01" does not.
            if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1") { attReq = true; return true; }
            if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0") { attReq = false; return true; }
            // TOGGLE inverts the value passed in: with current ON it yields OFF.
            if (input.Equals("TOGGLE", StringComparison.OrdinalIgnoreCase)) { attReq = !current; return true; }
            return false;
        }

        public static string FormatAttReq(bool attReq)
        {
            return attReq ? "ON" : "OFF";
        }

        // Bare Enter ends the command without changing the value.
        public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
    }
}
