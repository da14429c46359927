/*
 * Stores the CLOSEALLOTHER on/off flag as 0 or 1 in DraftingSettings.CloseallotherEnabled and lets
 * the user view or set it. Start puts the current value in the prompt. Enter or blank text only
 * reports it, while valid text is stored and passed to Finish, which repairs any invalid stored
 * value, sets CloseallotherLastRun and redraws. RunCloseallother offers the same store-and-finish
 * path without typed input. Nothing here closes drawings; the class only keeps the flag.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CLOSEALLOTHER — close other drawings toggle 0–1 (GALBELIX_COMMAND_MAP row 2450).
/// Stored in <see cref="DraftingSettings.CloseallotherEnabled"/>.
/// </summary>
public sealed class CloseallotherCommand : CadCommandBase
{
    public override string Name => "CLOSEALLOTHER";

    /// <summary>
    /// Off by default; any stored value other than 0 or 1 is read as this.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override void Start(CommandContext ctx)
    {
        int current = ResolveEnabled(ctx.Settings);
        Prompt = $"CLOSEALLOTHER (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        // Accepts ON/OFF in any case, and 1/0. Other integers such as 2 fail and leave the setting
        // as it was.
        if (!TryParseInput(trimmed, out int enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("CLOSEALLOTHER: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.CloseallotherEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CLOSEALLOTHER: đã hủy.");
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
        ctx.Settings.CloseallotherLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunCloseallother(CommandContext ctx) =>
        RunCloseallother(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunCloseallother(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("CLOSEALLOTHER: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.CloseallotherEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.CloseallotherEnabled))
            settings.CloseallotherEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.CloseallotherEnabled))
            return DefaultEnabled;
        return settings.CloseallotherEnabled;
    }

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = 0;

        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // Keywords and the literal digits are matched before numeric parsing, so "on", "On" and
        // "1" all give 1 without involving culture rules.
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

        // Fallback for other integer spellings: "+1" or "01" parse to 1 and pass, while "-1" or
        // "2" parse but fail the range check.
        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled) ||
            int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
        {
            return IsValidEnabled(enabled);
        }

        return false;
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// Labels 0 and 1 as off and on; any other number is printed with invariant digits.
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture)
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        int enabled = ResolveEnabled(settings);
        // Shows the resolved value, so an invalid stored value appears here as 0 (off) without
        // being written back.
        return
            $"CLOSEALLOTHER hiện tại: enabled={enabled} " +
            $"({(enabled == 1 ? "on" : "off")}), lastRun={(settings.CloseallotherLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int enabled = ResolveEnabled(settings);
        return $"CLOSEALLOTHER = {enabled}.";
    }
}
