/*
 * Stores the DWGHISTORY switch, 0 or 1, in the drafting settings. Typed input may be 0, 1, ON or
 * OFF in any letter case, or another integer form that parses to 0 or 1; anything else keeps the
 * prompt open. Enter or blank text reports the resolved value, and a successful store goes through
 * Finish, which sets the last-run flag and redraws. ResolveEnabled reads an invalid stored value
 * as DefaultEnabled without writing it, while EnsureDefaults writes the default back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DWGHISTORY command: sets <see cref="DraftingSettings.DwghistoryEnabled"/> (0 off / 1 on).
/// DWG history preserve — no DWG history engine.
/// </summary>
public sealed class DwghistoryCommand : CadCommandBase
{
    public const int DefaultEnabled = 1;

    public override string Name => "DWGHISTORY";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"DWGHISTORY (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null text is treated as empty, so the current value is reported and left unchanged.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // The input must parse and also be 0 or 1 before it is stored; both failures share one
        // message.
        if (!TryParseInput(trimmed, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("DWGHISTORY: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.DwghistoryEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DWGHISTORY: đã hủy.");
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
        ctx.Settings.DwghistoryLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Without an argument, the resolved current value is stored again, so an invalid stored value
    /// becomes 1 and the last-run flag is set.
    /// </summary>
    public static CommandResult RunDwghistory(CommandContext ctx) => RunDwghistory(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunDwghistory(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("DWGHISTORY: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.DwghistoryEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Any stored value other than 0 or 1 is overwritten with 1.
        if (!IsValidEnabled(settings.DwghistoryEnabled))
            settings.DwghistoryEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
        => IsValidEnabled(settings.DwghistoryEnabled) ? settings.DwghistoryEnabled : DefaultEnabled;

    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // ON and OFF match in any case, e.g. "on" or "Off"; the exact strings "1" and "0" are
        // matched here before any numeric parsing.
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

        // Other numeric forms fall through to integer parsing, e.g. "+1" parses to 1 and is
        // accepted, while "2" parses but is rejected by the range check.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
            return false;

        return IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// Numbers other than 0 and 1 print as the bare value.
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture)
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        var enabled = ResolveEnabled(settings);
        var lastRun = settings.DwghistoryLastRun ? "true" : "false";
        // Shows the number together with an on/off word, e.g. "enabled=0 (off)".
        return $"DWGHISTORY hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), lastRun={lastRun}";
    }

    public static string FormatRecorded(DraftingSettings settings)
        => $"DWGHISTORY = {ResolveEnabled(settings)}.";
}
