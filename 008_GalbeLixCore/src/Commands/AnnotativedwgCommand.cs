/*
 * Shows or sets AnnotativedwgEnabled as 0 (off) or 1 (on), accepting ON/OFF in any case as well as
 * digits. Start prompts with the resolved value. OnText converts the input through TryParseInput,
 * stores a valid value, and calls Finish to set the last-run flag, echo the value and redraw.
 * Enter or blank input only reports and completes, resetting an invalid stored value to 0 first.
 * The static Run overloads follow the same check-store-finish sequence without the prompt.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class AnnotativedwgCommand : CadCommandBase
{
    /// <summary>
    /// Off by default. Invalid stored values resolve and are repaired to this 0.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "ANNOTATIVEDWG";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"ANNOTATIVEDWG (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Either check failing gives the same usage message and returns Continue, so the prompt
        // waits for another entry.
        if (!TryParseInput(trimmed, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("ANNOTATIVEDWG: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.AnnotativedwgEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ANNOTATIVEDWG: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Đặt <see cref="DraftingSettings.AnnotativedwgEnabled"/>, đánh dấu đã chạy.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Finish repairs the value first, so FormatRecorded always shows 0 or 1.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.AnnotativedwgLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunAnnotativedwg(CommandContext ctx)
    {
        // Applies the resolved value again, so a bad stored value is saved as 0 and the last-run
        // flag is set.
        return RunAnnotativedwg(ResolveEnabled(ctx.Settings), ctx);
    }

    public static CommandResult RunAnnotativedwg(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("ANNOTATIVEDWG: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.AnnotativedwgEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.AnnotativedwgEnabled))
            settings.AnnotativedwgEnabled = DefaultEnabled;
    }

    /// <summary>
    /// Returns the stored value only when it is 0 or 1, and otherwise 0, without writing to
    /// settings.
    /// </summary>
    public static int ResolveEnabled(DraftingSettings settings)
    {
        return IsValidEnabled(settings.AnnotativedwgEnabled)
            ? settings.AnnotativedwgEnabled
            : DefaultEnabled;
    }

    /// <summary>
    /// ON/OFF match in any letter case, and the exact digits "1" and "0" are shortcuts. Anything
    /// else falls through to integer parsing, which accepts forms such as "+1" or "01" only when
    /// the result is 0 or 1. So "on" gives 1, "Off" gives 0, and "2" gives false.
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

        // The range check sits inside this branch, so a parsed 5 ends at return false.
        if ((int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            || int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
            && IsValidEnabled(enabled))
        {
            return true;
        }

        return false;
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// 0 and 1 get an on/off label. Any other number prints bare, so 3 gives "3".
    /// </summary>
    public static string FormatEnabled(int enabled)
    {
        return enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// ResolveEnabled yields only 0 or 1, so the label reads on exactly when the value is 1.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
    {
        var enabled = ResolveEnabled(settings);
        return $"ANNOTATIVEDWG hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), lastRun={(settings.AnnotativedwgLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"ANNOTATIVEDWG = {ResolveEnabled(settings)}.";
    }
}
