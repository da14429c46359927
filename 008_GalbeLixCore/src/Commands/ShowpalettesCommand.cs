/*
 * Keeps the palette visibility flag in the drafting settings, limited to 0 or 1. Typed text goes
 * from OnText through TryParseInput and IsValidEnabled into ctx.Settings, and then through Finish,
 * which sets the last-run flag, prints the recorded value and redraws. An empty Enter only reports
 * the current state. Every read goes through ResolveEnabled, which shows any out-of-range stored
 * value as 0. EnsureDefaults writes that same 0 back before reporting. The static Run overloads
 * take the same store-and-finish path without prompting.
 */
namespace GalbeLix.Core.Commands;

using GalbeLix.Core.Drafting;
using System.Globalization;

/// <summary>System SHOWPALETTES: visibility of all palettes (0=off, 1=on).</summary>
public sealed class ShowpalettesCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;
    public override string Name => "SHOWPALETTES";

    public override void Start(CommandContext ctx)
    {
        // Uses the resolved value rather than the raw field, so a stored 7 shows as <0> in the
        // prompt.
        int current = ResolveEnabled(ctx.Settings);
        Prompt = $"SHOWPALETTES (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (t.Length == 0)
            return OnEnter(ctx);

        // TryParseInput already returns false for in-range failures such as "2". On a rejection
        // the command returns Continue, so the user can type again and nothing is stored.
        if (!TryParseInput(t, out int enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("SHOWPALETTES: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.ShowpalettesEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SHOWPALETTES: đã hủy.");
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
        // The flag is set before the message, so a later status report shows lastRun=true.
        ctx.Settings.ShowpalettesLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunShowpalettes(CommandContext ctx)
    {
        // Re-applies the current resolved value, so an invalid stored value is replaced by 0 and
        // the normal finish path runs.
        return RunShowpalettes(ResolveEnabled(ctx.Settings), ctx);
    }

    public static CommandResult RunShowpalettes(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("SHOWPALETTES: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.ShowpalettesEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.ShowpalettesEnabled))
            settings.ShowpalettesEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.ShowpalettesEnabled))
            return DefaultEnabled;
        return settings.ShowpalettesEnabled;
    }

    public static bool TryParseInput(string? input, out int enabled)
    {
        // Presetting to 0 leaves a defined out value for the blank-input return.
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string t = input.Trim();
        // The ON and OFF words match in any letter case, while the digits must be exactly "1" or
        // "0" after trimming.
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

        // Falls back to a numeric parse, trying the invariant culture first and then the current
        // culture. For example, "+1" parses to 1 and passes, while "2" parses but fails the range
        // check, so the method returns false with enabled still holding 2.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
            return false;

        return IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// Values outside 0–1 print as the bare number, so 5 becomes "5".
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture),
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        int enabled = ResolveEnabled(settings);
        // ResolveEnabled yields only 0 or 1, so "off" here always means 0.
        string show = enabled == 1 ? "on" : "off";
        return $"SHOWPALETTES hiện tại: enabled={enabled} ({show}), lastRun={(settings.ShowpalettesLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings) =>
        $"SHOWPALETTES = {ResolveEnabled(settings)} (chưa mở Show Palettes UI).";
}
