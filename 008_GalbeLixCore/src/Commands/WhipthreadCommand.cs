/*
 * Keeps the WHIPTHREAD switch in ctx.Settings.WhipthreadEnabled as the int 0 (off, the default) or
 * 1 (on). Start shows the stored value in the prompt, reading any other stored number as 0. An
 * empty reply only reports. Text that TryParseInput turns into 0 or 1 is saved, and Finish marks
 * WhipthreadLastRun, prints the value and redraws; anything else prints the accepted forms and
 * leaves the command open. The RunWhipthread overloads save through the same checks from code.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Ui;

namespace GalbeLix.Core.Commands
{
    /// <summary>Bật/tắt WHIPTHREAD (0/1).</summary>
    public sealed class WhipthreadCommand : CadCommandBase
    {
        public override string Name => "WHIPTHREAD";

        /// <summary>0=off, 1=on.</summary>
        public const int DefaultEnabled = 0;

        public override void Start(CommandContext ctx)
        {
            var current = ResolveEnabled(ctx.Settings);
            Prompt = $"WHIPTHREAD (0=off, 1=on, ON/OFF) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        /// <summary>
        /// Enter completes the command after reporting, but sets no last-run flag and does not
        /// redraw.
        /// </summary>
        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);
            if (!TryParseInput(t, out var v) || !IsValidEnabled(v))
            {
                ctx.Msg("WHIPTHREAD: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.WhipthreadEnabled = v;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("WHIPTHREAD: đã hủy.");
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
            ctx.Settings.WhipthreadLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Uses the resolved value, so it also turns an invalid stored number into 0 and records
        /// the run.
        /// </summary>
        public static CommandResult RunWhipthread(CommandContext ctx) =>
            RunWhipthread(ResolveEnabled(ctx.Settings), ctx);

        public static CommandResult RunWhipthread(int enabled, CommandContext ctx)
        {
            if (!IsValidEnabled(enabled))
            {
                ctx.Msg("WHIPTHREAD: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }
            ctx.Settings.WhipthreadEnabled = enabled;
            return Finish(ctx);
        }

        /// <summary>
        /// Writes 0 back over any stored value other than 0 or 1, such as -1 or 2; valid values are
        /// left untouched.
        /// </summary>
        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidEnabled(settings.WhipthreadEnabled))
                settings.WhipthreadEnabled = DefaultEnabled;
        }

        public static int ResolveEnabled(DraftingSettings settings)
        {
            if (!IsValidEnabled(settings.WhipthreadEnabled))
                return DefaultEnabled;
            return settings.WhipthreadEnabled;
        }

        public static bool TryParseInput(string input, out int enabled)
        {
            enabled = DefaultEnabled;
            if (string.IsNullOrWhiteSpace(input))
                return false;
            var t = input.Trim();
            // ON and OFF match in any letter case, while "1" and "0" must match exactly; "O" or
            // "F" on its own is refused.
            if (t.Equals("ON", StringComparison.OrdinalIgnoreCase) || t == "1")
            {
                enabled = 1;
                return true;
            }
            if (t.Equals("OFF", StringComparison.OrdinalIgnoreCase) || t == "0")
            {
                enabled = 0;
                return true;
            }
            // Any other text is parsed as an integer, invariant culture first. "01" or "+0" pass
            // as 1 or 0, but "5" or a number beyond int range returns false.
            return (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
                    || int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
                   && IsValidEnabled(enabled);
        }

        public static bool IsValidEnabled(int enabled) => enabled == 0 || enabled == 1;

        /// <summary>
        /// Labels 0 and 1 as off and on; any other number falls through to its invariant digits.
        /// </summary>
        public static string FormatEnabled(int enabled) =>
            enabled switch
            {
                0 => "0 (off)",
                1 => "1 (on)",
                _ => enabled.ToString(CultureInfo.InvariantCulture),
            };

        /// <summary>
        /// ResolveEnabled is used for both the number and the on/off word, so the two always agree.
        /// </summary>
        public static string FormatStatus(DraftingSettings settings) =>
            $"WHIPTHREAD hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.WhipthreadLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings) =>
            $"WHIPTHREAD = {ResolveEnabled(settings)}.";
    }
}
