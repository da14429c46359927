/*
 * Keeps an on/off flag, stored as 0 or 1, in DraftingSettings.ClassicgroupEnabled. Start prompts
 * with the current flag and prints its status. Enter only reports it. Typed input accepts ON, OFF,
 * 0 or 1 and goes through Finish, which applies defaults, sets ClassicgroupLastRun, prints the
 * recorded value and redraws. A stored value other than 0 or 1 is read as DefaultEnabled and is
 * written back by EnsureDefaults on the report and finish paths. The static Run overloads reuse
 * the same check-then-finish sequence for callers outside the prompt loop.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CLASSICGROUP: object grouping enabled flag.
/// </summary>
public sealed class ClassicgroupCommand : CadCommandBase
{
    /// <summary>
    /// Value used when the stored flag is anything other than 0 or 1.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "CLASSICGROUP";

    public override void Start(CommandContext ctx)
    {
        var enabled = ResolveEnabled(ctx.Settings);
        // Shows the resolved flag, so a corrupt stored value appears as 0 in the prompt.
        Prompt = $"CLASSICGROUP (0=off, 1=on, ON/OFF) <{enabled}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null becomes empty. Empty input reports the flag and completes without changing it.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Bad input returns Continue with settings untouched, so the user can retry.
        if (!TryParseInput(trimmed, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("CLASSICGROUP: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.ClassicgroupEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CLASSICGROUP: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Shared success path. It sets LastRun even when the flag did not change.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ClassicgroupLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-stores the resolved flag through Finish. This also repairs an invalid stored value to 0.
    /// </summary>
    public static CommandResult RunClassicgroup(CommandContext ctx)
    {
        return RunClassicgroup(ResolveEnabled(ctx.Settings), ctx);
    }

    /// <summary>
    /// Values other than 0 or 1 are refused with Continue before anything is written.
    /// </summary>
    public static CommandResult RunClassicgroup(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("CLASSICGROUP: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.ClassicgroupEnabled = enabled;
        return Finish(ctx);
    }

    /// <summary>
    /// Mutates settings only when the stored flag is invalid. A valid 0 or 1 is left as it is.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.ClassicgroupEnabled))
            settings.ClassicgroupEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.ClassicgroupEnabled))
            return DefaultEnabled;

        return settings.ClassicgroupEnabled;
    }

    /// <summary>
    /// Keywords are matched without regard to case after trimming, so " on " gives 1. Other text
    /// falls to an integer parse: "01" gives 1 and true, while "2" parses but fails the range test
    /// and returns false. On failure, enabled may hold the parsed number.
    /// </summary>
    public static bool TryParseInput(string input, out int enabled)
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

    public static bool IsValidEnabled(int enabled)
    {
        return enabled == 0 || enabled == 1;
    }

    /// <summary>
    /// Labels 0 and 1, and prints any other number bare. For example, 2 gives "2".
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

    public static string FormatStatus(DraftingSettings settings)
    {
        var enabled = ResolveEnabled(settings);
        // Any resolved value other than 1 is labelled off. Since ResolveEnabled returns only 0 or
        // 1, that means 0.
        return $"CLASSICGROUP hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), lastRun={(settings.ClassicgroupLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var enabled = ResolveEnabled(settings);
        return $"CLASSICGROUP = {enabled} (chưa mở Object Grouping dialog).";
    }
}
