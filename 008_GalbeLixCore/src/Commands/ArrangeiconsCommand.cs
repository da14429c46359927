/*
 * Reads, validates and stores ArrangeiconsEnabled, a 0/1 switch, in DraftingSettings. Typed text
 * is parsed by TryParseInput, and valid input goes through Finish, which repairs any invalid
 * stored value, sets ArrangeiconsLastRun and redraws. Enter only reports the current state. The
 * static Run and Resolve helpers let other code take the same path with an int.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class ArrangeiconsCommand : CadCommandBase
{
    /// <summary>
    /// Fallback (off) used whenever the stored value is not 0 or 1.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "ARRANGEICONS";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"ARRANGEICONS (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter leaves the setting unchanged and completes after printing its status.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Invalid input returns Continue, so the prompt stays open for a retry.
        if (!TryParseInput(input, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("ARRANGEICONS: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.ArrangeiconsEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ARRANGEICONS: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Does not set LastRun; only Finish records a run.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ArrangeiconsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-stores the resolved value, so an invalid stored value becomes 0, and records a run.
    /// </summary>
    public static CommandResult RunArrangeicons(CommandContext ctx) =>
        RunArrangeicons(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunArrangeicons(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("ARRANGEICONS: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.ArrangeiconsEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.ArrangeiconsEnabled))
            settings.ArrangeiconsEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings) =>
        IsValidEnabled(settings.ArrangeiconsEnabled) ? settings.ArrangeiconsEnabled : DefaultEnabled;

    /// <summary>
    /// ON and OFF match case-insensitively, while "1" and "0" match exactly. Other integer forms
    /// such as "01" or "+1" reach int.TryParse and are kept only if they equal 0 or 1.
    /// </summary>
    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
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

        return (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
                || int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
               && IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// Out-of-range values print as plain numbers, e.g. 5 as "5".
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Both the number and the on/off word come from ResolveEnabled, so an invalid stored value
    /// shows as 0 (off).
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"ARRANGEICONS hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.ArrangeiconsLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"ARRANGEICONS = {ResolveEnabled(settings)}.";
}
