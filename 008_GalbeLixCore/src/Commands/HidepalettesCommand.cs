/*
 * Keeps an on/off integer, HidepalettesEnabled, in DraftingSettings. It accepts 0, 1, ON or OFF.
 * Start prompts with the resolved value. Typed text is parsed by TryParseInput and saved through
 * Finish, which repairs invalid values, sets HidepalettesLastRun, echoes the value and redraws.
 * Enter only reports. The RunHidepalettes overloads apply a value without the prompt, and
 * ResolveEnabled reads any stored value other than 0 or 1 as DefaultEnabled.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class HidepalettesCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "HIDEPALETTES";

    public override void Start(CommandContext ctx)
    {
        var enabled = ResolveEnabled(ctx.Settings);
        // The prompt shows the resolved flag, so an invalid stored value is displayed as 0.
        Prompt = $"HIDEPALETTES (0=off, 1=on, ON/OFF) <{enabled}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, and empty input reports the current value like Enter.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Input is rejected either when parsing fails or when the parsed value is not 0 or 1. The
        // setting is then left unchanged and the prompt stays open.
        if (!TryParseInput(input, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("HIDEPALETTES: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.HidepalettesEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HIDEPALETTES: đã hủy.");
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
        ctx.Settings.HidepalettesLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved flag. A stored 4 becomes 0, which is written back and marked as the
    /// last run.
    /// </summary>
    public static CommandResult RunHidepalettes(CommandContext ctx) =>
        RunHidepalettes(ResolveEnabled(ctx.Settings), ctx);

    /// <summary>
    /// For callers outside the prompt: any value other than 0 or 1 prints the error and returns
    /// Continue.
    /// </summary>
    public static CommandResult RunHidepalettes(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("HIDEPALETTES: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.HidepalettesEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only 0 and 1 survive. Any other stored integer is overwritten with DefaultEnabled.
        if (!IsValidEnabled(settings.HidepalettesEnabled))
            settings.HidepalettesEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings) =>
        IsValidEnabled(settings.HidepalettesEnabled)
            ? settings.HidepalettesEnabled
            : DefaultEnabled;

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // The keywords match without regard to case, while the digits are compared exactly against
        // the trimmed text.
        if (trimmed.Equals("ON", StringComparison.OrdinalIgnoreCase)
            || trimmed == "1")
        {
            enabled = 1;
            return true;
        }

        if (trimmed.Equals("OFF", StringComparison.OrdinalIgnoreCase)
            || trimmed == "0")
        {
            enabled = 0;
            return true;
        }

        // The numeric fallback tries the invariant culture and then the current culture. For
        // example, "+1" parses to 1 and is accepted, while "5" parses and then fails
        // IsValidEnabled. On that false result, enabled still holds 5.
        return (int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out enabled)
                || int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.CurrentCulture, out enabled))
            && IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// Labels 0 and 1 with their meaning and prints any other number in invariant digits. For
    /// example, 5 gives "5".
    /// </summary>
    public static string FormatEnabled(int enabled) =>
        enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// Shows the resolved flag with its word. For example: enabled=1 (on), lastRun=false.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"HIDEPALETTES hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.HidepalettesLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"HIDEPALETTES = {ResolveEnabled(settings)}.";
}
