/*
 * Holds an on/off flag, stored as 0 or 1 in the shared DraftingSettings with a default of 0, and
 * lets the user view or set it at a prompt. TryParseInput maps ON or OFF in any letter case, or
 * the digits 0 and 1, to the flag, and it accepts other integers only if they are 0 or 1. A valid
 * reply is stored, and Finish marks the last run, prints the recorded value and requests a redraw.
 * An empty reply only reports, and a rejected reply keeps the prompt open with Continue. A stored
 * value other than 0 or 1 reads as 0 and is reset to 0 on each report or finish.
 */
using System;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class StartupCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "STARTUP";

    public override void Start(CommandContext ctx)
    {
        var enabled = ResolveEnabled(ctx.Settings);
        Prompt = $"STARTUP (0=off, 1=on, ON/OFF) <{enabled}>:";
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

        // Both checks must pass; a reply such as 3 fails and returns Continue without touching the
        // stored flag.
        if (!TryParseInput(input, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("STARTUP: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.StartupEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("STARTUP: đã hủy.");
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
        ctx.Settings.StartupLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-stores the resolved flag, so an invalid stored value is written back as 0 and recorded.
    /// </summary>
    public static CommandResult RunStartup(CommandContext ctx) =>
        RunStartup(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunStartup(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("STARTUP: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.StartupEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.StartupEnabled))
        {
            settings.StartupEnabled = DefaultEnabled;
        }
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        return IsValidEnabled(settings.StartupEnabled)
            ? settings.StartupEnabled
            : DefaultEnabled;
    }

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var text = input.Trim();
        // Literal matches come first. Only the exact digits are compared here, so "+1" falls
        // through to the numeric parse below and still yields 1.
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

        // The current culture is tried only if the invariant parse fails. The parsed number must
        // still be 0 or 1, so "2" returns false with enabled holding 2.
        return (int.TryParse(text, System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture, out enabled) ||
               int.TryParse(text, System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.CurrentCulture, out enabled)) &&
               IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled == 0 || enabled == 1;

    /// <summary>
    /// Adds a state label to 0 and 1 and prints any other value as a plain invariant-culture
    /// number; for example, -1 becomes "-1".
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
        // ResolveEnabled returns only 0 or 1, so "off" here means the flag is 0.
        var state = enabled == 1 ? "on" : "off";
        var last = settings.StartupLastRun ? "true" : "false";
        return $"STARTUP hiện tại: enabled={enabled} ({state}), lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"STARTUP = {ResolveEnabled(settings)}.";
    }
}
