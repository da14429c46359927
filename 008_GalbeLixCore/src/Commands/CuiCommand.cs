/*
 * Stores the CUI on/off switch as 0 or 1 in DraftingSettings.CuiEnabled, defaulting to 0. Typed
 * text goes through TryParseInput, which accepts ON/OFF in any letter case, the literals 0 and 1,
 * or any integer that parses to 0 or 1. Finish normalizes the setting, sets CuiLastRun, prints the
 * recorded value and redraws. The message that Finish prints says the interface editor was not
 * opened.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CUI — bật/tắt Customize User Interface (0/1).
/// </summary>
public sealed class CuiCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "CUI";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"CUI (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Input must parse and also pass IsValidEnabled before CuiEnabled is changed; otherwise
        // the usage message is shown and Continue is returned.
        if (!TryParseInput(trimmed, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("CUI: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.CuiEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CUI: đã hủy.");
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
        ctx.Settings.CuiLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunCui(CommandContext ctx)
        => RunCui(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunCui(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("CUI: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.CuiEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Any stored value other than 0 or 1 is reset to 0.
        if (!IsValidEnabled(settings.CuiEnabled))
            settings.CuiEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.CuiEnabled))
            return DefaultEnabled;
        return settings.CuiEnabled;
    }

    public static bool TryParseInput(string input, out int enabled)
    {
        // The out value starts at 0 so a rejected blank input still leaves a defined value.
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // The keyword and literal checks run before numeric parsing. For example, "on" matches
        // here through the case-insensitive compare and returns 1 at once.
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

        // Handles numeric forms that the literal checks miss. For example, "01" parses to 1 and is
        // accepted, while "5" parses but fails the final range check.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled))
        {
            if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
                return false;
        }

        return IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled)
        => enabled is 0 or 1;

    public static string FormatEnabled(int enabled)
        => enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture),
        };

    public static string FormatStatus(DraftingSettings settings)
    {
        var enabled = ResolveEnabled(settings);
        return
            $"CUI hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), lastRun={(settings.CuiLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
        => $"CUI = {ResolveEnabled(settings)} (chưa mở CUI).";
}
