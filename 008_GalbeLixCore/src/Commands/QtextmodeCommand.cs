/*
 * Lets the user view or set the quick text mode flag kept in DraftingSettings.QtextmodeEnabled as
 * 0 or 1. Start shows the resolved value as the prompt default, an empty entry reports the current
 * state, and typed text goes through TryParseInput before it is stored and passed to Finish.
 * Finish repairs any out-of-range stored value, marks QtextmodeLastRun, reports and redraws. The
 * static RunQtextmode overloads take the same store-and-finish path without prompting.
 * ResolveEnabled only reads, while EnsureDefaults writes the default back into the shared settings
 * object.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// QTEXTMODE — quick text mode (0=off, 1=on).
    /// Stores <see cref="DraftingSettings.QtextmodeEnabled"/>.
    /// </summary>
    public sealed class QtextmodeCommand : CadCommandBase
    {
        /// <summary>
        /// Used whenever the stored flag is anything other than 0 or 1, both for display and when
        /// EnsureDefaults repairs the settings.
        /// </summary>
        public const int DefaultEnabled = 0;

        public override string Name => "QTEXTMODE";

        public override void Start(CommandContext ctx)
        {
            // Uses ResolveEnabled rather than EnsureDefaults, so opening the prompt leaves an
            // invalid stored value untouched; a stored 5 is shown as <0> but stays 5 until Finish
            // or ReportCurrent runs.
            int current = ResolveEnabled(ctx.Settings);
            Prompt = $"QTEXTMODE (0=off, 1=on, ON/OFF) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) =>
            ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);

            // A rejected entry returns Continue, which keeps the command waiting for another entry
            // instead of ending it, and the settings are not changed.
            if (!TryParseInput(t, out int enabled) || !IsValidEnabled(enabled))
            {
                ctx.Msg("QTEXTMODE: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.QtextmodeEnabled = enabled;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("QTEXTMODE: đã hủy.");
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
            ctx.Settings.QtextmodeLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Re-applies the current value: a stored 7 resolves to 0, is written back as 0, and Finish
        /// then marks the run.
        /// </summary>
        public static CommandResult RunQtextmode(CommandContext ctx) =>
            RunQtextmode(ResolveEnabled(ctx.Settings), ctx);

        public static CommandResult RunQtextmode(int enabled, CommandContext ctx)
        {
            if (!IsValidEnabled(enabled))
            {
                ctx.Msg("QTEXTMODE: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.QtextmodeEnabled = enabled;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidEnabled(settings.QtextmodeEnabled))
                settings.QtextmodeEnabled = DefaultEnabled;
        }

        public static int ResolveEnabled(DraftingSettings settings)
        {
            if (!IsValidEnabled(settings.QtextmodeEnabled))
                return DefaultEnabled;
            return settings.QtextmodeEnabled;
        }

        /// <summary>
        /// On failure the out value may still hold a parsed number; for example, "2" yields 2 with
        /// a false result, so callers must check the return value before using it.
        /// </summary>
        public static bool TryParseInput(string? input, out int enabled)
        {
            enabled = DefaultEnabled;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            string t = input.Trim();
            // ON and OFF match in any letter case, so "on" and "Off" are accepted.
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

            // Catches numeric spellings that the literal checks miss, such as "01" or "+1", which
            // parse to 1. The current culture is tried only if the invariant parse fails.
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled) &&
                !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
                return false;

            return IsValidEnabled(enabled);
        }

        public static bool IsValidEnabled(int enabled) =>
            enabled is 0 or 1;

        public static string FormatEnabled(int enabled) => enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture)
        };

        /// <summary>
        /// Calls ResolveEnabled, so a corrupt stored value is shown as 0 (off) without being
        /// written back.
        /// </summary>
        public static string FormatStatus(DraftingSettings settings) =>
            $"QTEXTMODE hiện tại: enabled={ResolveEnabled(settings)} " +
            $"({(ResolveEnabled(settings) is 1 ? "on" : "off")}), " +
            $"lastRun={(settings.QtextmodeLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings) =>
            $"QTEXTMODE = {ResolveEnabled(settings)} (có nơi khác đọc).";
    }
}
