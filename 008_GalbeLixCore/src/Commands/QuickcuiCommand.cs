/*
 * Lets the user view or set the quick interface editor flag kept in
 * DraftingSettings.QuickcuiEnabled as 0 or 1. TryParseInput parses text typed at the prompt.
 * Anything other than 0, 1, ON or OFF is rejected with Continue; otherwise the value is stored and
 * Finish normalises the settings, sets QuickcuiLastRun, reports and redraws. An empty entry goes
 * to ReportCurrent, which normalises and reports without setting the last-run flag. The
 * RunQuickcui overloads reuse the same validate-store-finish path for callers outside the prompt.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// QUICKCUI — Customize User Interface editor speed (0=off, 1=on). Stores
    /// <see cref="DraftingSettings.QuickcuiEnabled"/>; no CUI editor.
    /// </summary>
    public sealed class QuickcuiCommand : CadCommandBase
    {
        /// <summary>
        /// ResolveEnabled substitutes this value, and EnsureDefaults writes it, whenever the stored
        /// flag is outside 0 and 1.
        /// </summary>
        public const int DefaultEnabled = 0;

        public override string Name => "QUICKCUI";

        public override void Start(CommandContext ctx)
        {
            // This is a read-only resolve, so a stored 3 appears in the prompt as <0> and is only
            // rewritten later by EnsureDefaults.
            int current = ResolveEnabled(ctx.Settings);
            Prompt = $"QUICKCUI (0=off, 1=on, ON/OFF) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) =>
            ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // Null becomes an empty string, so null, empty and blank entries all fall through to
            // OnEnter.
            string t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);

            if (!TryParseInput(t, out int enabled) || !IsValidEnabled(enabled))
            {
                ctx.Msg("QUICKCUI: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.QuickcuiEnabled = enabled;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("QUICKCUI: đã hủy.");
            base.OnCancel(ctx);
        }

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        /// <summary>
        /// EnsureDefaults runs first so that the recorded message and the stored value agree. The
        /// last-run flag is set on each successful change, including one that stores the same value
        /// again.
        /// </summary>
        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.QuickcuiLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunQuickcui(CommandContext ctx) =>
            RunQuickcui(ResolveEnabled(ctx.Settings), ctx);

        public static CommandResult RunQuickcui(int enabled, CommandContext ctx)
        {
            if (!IsValidEnabled(enabled))
            {
                ctx.Msg("QUICKCUI: dùng 0, 1, ON, hoặc OFF.");
                return CommandResult.Continue;
            }

            ctx.Settings.QuickcuiEnabled = enabled;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidEnabled(settings.QuickcuiEnabled))
                settings.QuickcuiEnabled = DefaultEnabled;
        }

        public static int ResolveEnabled(DraftingSettings settings)
        {
            if (!IsValidEnabled(settings.QuickcuiEnabled))
                return DefaultEnabled;
            return settings.QuickcuiEnabled;
        }

        /// <summary>
        /// The out value starts at the default; for "5" it ends as 5 with a false result, so it is
        /// only meaningful when the method returns true.
        /// </summary>
        public static bool TryParseInput(string? input, out int enabled)
        {
            enabled = DefaultEnabled;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            string t = input.Trim();
            // Literal forms are checked before numeric parsing: "ON", "on" and "1" give 1, while
            // "OFF", "off" and "0" give 0.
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

            // Covers numeric forms like "001" or "-0", which parse to 1 and 0. The current culture
            // is tried only if the invariant parse fails.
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
        /// Both placeholders use ResolveEnabled, so an invalid stored flag is reported as 0 (off)
        /// while the settings still hold it.
        /// </summary>
        public static string FormatStatus(DraftingSettings settings) =>
            $"QUICKCUI hiện tại: enabled={ResolveEnabled(settings)} " +
            $"({(ResolveEnabled(settings) is 1 ? "on" : "off")}), " +
            $"lastRun={(settings.QuickcuiLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings) =>
            $"QUICKCUI = {ResolveEnabled(settings)} (chưa mở CUI editor).";
    }
}
