/*
 * Stores a 0/1 OSNAPHATCH preference in DraftingSettings.OsnaphatchEnabled and sets
 * OsnaphatchLastRun whenever a value is recorded. Typed input flows from OnText through
 * TryParseInput into settings, and then Finish echoes the value and redraws. A blank Enter only
 * reports. RunOsnaphatch gives callers outside the prompt the same validation and Finish. A stored
 * value outside 0..1, such as one loaded from saved settings, reads as 0 through ResolveEnabled
 * and is overwritten with 0 by ReportCurrent or Finish.
 */
using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

// OSNAPHATCH: 0/1 preference. Existing saved settings can
// carry OsnaphatchEnabled; this command validates 0..1 so it never
// writes an invalid value.
public sealed class OsnaphatchCommand : CadCommandBase
{
    /// <summary>
    /// Used both as the fallback for bad stored values and as the out value when TryParseInput gets
    /// blank input.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "OSNAPHATCH";

    public override void Start(CommandContext ctx)
    {
        // Only reads settings: an invalid stored value is shown as <0> but left in place.
        int current = ResolveEnabled(ctx.Settings);
        Prompt = $"OSNAPHATCH (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            // A cleared buffer is treated as a plain Enter: it reports the status and completes
            // the command.
            return OnEnter(ctx);
        }

        // One message covers both unparsable text and integers other than 0 or 1. Returning
        // Continue keeps the command open.
        if (!TryParseInput(trimmed, out int parsed) || !IsValidEnabled(parsed))
        {
            ctx.Msg("OSNAPHATCH: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.OsnaphatchEnabled = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("OSNAPHATCH: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // EnsureDefaults runs before the status is built, so a bare Enter can rewrite an invalid
        // stored value to 0.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // The marker is set on every successful record, whether or not the value changed.
        ctx.Settings.OsnaphatchLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunOsnaphatch(CommandContext ctx)
    {
        // Re-records the resolved value without asking. A valid value is kept and an invalid one
        // becomes 0; LastRun is set and the view is redrawn.
        return RunOsnaphatch(ResolveEnabled(ctx.Settings), ctx);
    }

    public static CommandResult RunOsnaphatch(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("OSNAPHATCH: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.OsnaphatchEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.OsnaphatchEnabled))
        {
            settings.OsnaphatchEnabled = DefaultEnabled;
        }
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        return IsValidEnabled(settings.OsnaphatchEnabled) ? settings.OsnaphatchEnabled : DefaultEnabled;
    }

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string trimmed = input.Trim();
        // Keyword match ignores case, so "on" and "Off" work. The exact "1" and "0" are caught
        // here before any numeric parse.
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

        // The numeric fallback turns "01" or "+1" into 1. "5" parses but is rejected by the range
        // check that follows.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
        {
            return false;
        }

        return IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled)
    {
        return enabled == 0 || enabled == 1;
    }

    /// <summary>
    /// Labels 0 and 1 and prints other numbers bare, for example 3 prints as "3".
    /// </summary>
    public static string FormatEnabled(int enabled)
    {
        return enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture)
        };
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        // Both uses go through ResolveEnabled, so an invalid stored value prints as "enabled=0
        // (off)" rather than the raw number.
        return $"OSNAPHATCH hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.OsnaphatchLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        // Unlike the status line, the confirmation adds a fixed note after the value.
        return $"OSNAPHATCH = {ResolveEnabled(settings)} (có nơi khác đọc).";
    }
}
