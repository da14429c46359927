/*
 * Holds an on/off flag, stored as 0 or 1 in the shared DraftingSettings, and lets the user view or
 * set it at a prompt. TryParseInput turns ON or OFF in any letter case, as well as 0 or 1, into
 * the flag. Other integers are parsed but rejected, because only 0 and 1 are valid. A valid reply
 * is stored, and Finish marks the last run, prints the recorded value and requests a redraw; an
 * empty reply only reports. Any stored value other than 0 or 1 reads as DefaultEnabled and is
 * reset to it when a report or finish runs.
 */
using System;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class SspublishCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "SSPUBLISH";

    public override void Start(CommandContext ctx)
    {
        var enabled = ResolveEnabled(ctx.Settings);
        Prompt = $"SSPUBLISH (0=off, 1=on, ON/OFF) <{enabled}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        // Both checks must pass. A reply such as 7 fails here and keeps the prompt open with
        // Continue.
        if (!TryParseInput(input, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("SSPUBLISH: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.SspublishEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SSPUBLISH: đã hủy.");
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
        ctx.Settings.SspublishLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-stores the resolved value, so an out-of-range stored flag is written back as 0 and
    /// recorded.
    /// </summary>
    public static CommandResult RunSspublish(CommandContext ctx) =>
        RunSspublish(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunSspublish(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("SSPUBLISH: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.SspublishEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.SspublishEnabled))
        {
            settings.SspublishEnabled = DefaultEnabled;
        }
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        return IsValidEnabled(settings.SspublishEnabled)
            ? settings.SspublishEnabled
            : DefaultEnabled;
    }

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var text = input.Trim();
        // The literal matches are tried first. "1" and "0" are compared exactly, so a padded form
        // like "01" falls through to the numeric parse below and still yields 1.
        if (text.Equals("ON", StringComparison.OrdinalIgnoreCase) || text == "1")
        {
            enabled = 1;
            return true;
        }

        if (text.Equals("OFF", StringComparison.OrdinalIgnoreCase) || text == "0")
        {
            enabled = 0;
            return true;
        }

        // The current-culture parse runs only if the invariant parse fails. Either result must
        // still be 0 or 1, so "2" returns false with enabled left at 2.
        return (int.TryParse(text, System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture, out enabled) ||
               int.TryParse(text, System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.CurrentCulture, out enabled)) &&
               IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled == 0 || enabled == 1;

    /// <summary>
    /// Labels 0 and 1 with their state and prints any other value as a plain invariant-culture
    /// number; for example, 5 becomes "5".
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(System.Globalization.CultureInfo.InvariantCulture)
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        var enabled = ResolveEnabled(settings);
        // ResolveEnabled returns only 0 or 1, so state is "on" exactly when the flag is 1.
        var state = enabled == 1 ? "on" : "off";
        var last = settings.SspublishLastRun ? "true" : "false";
        return $"SSPUBLISH hiện tại: enabled={enabled} ({state}), lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"SSPUBLISH = {ResolveEnabled(settings)}.";
    }
}
