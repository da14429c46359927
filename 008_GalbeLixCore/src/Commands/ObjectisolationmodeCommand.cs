/*
 * Reads and sets the OBJECTISOLATIONMODE value, an integer limited to 0 or 1 and stored in
 * DraftingSettings.ObjectisolationmodeEnabled. Start prompts with the current value and Enter just
 * reports it. Typed text is parsed, range-checked and written, and then Finish marks
 * ObjectisolationmodeLastRun and redraws. ResolveEnabled reads an out-of-range stored value as
 * DefaultEnabled without changing it, while EnsureDefaults writes that default back. So a stored 5
 * is shown as 0 and becomes 0 once it has been reported or finished.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// OBJECTISOLATIONMODE — CAD 2017+ parameter (default 0).
/// 0 = overlapping objects remain visible; 1 = nonselected overlapping objects hidden while editing.
/// </summary>
public sealed class ObjectisolationmodeCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "OBJECTISOLATIONMODE";

    public override void Start(CommandContext ctx)
    {
        var enabled = ResolveEnabled(ctx.Settings);
        Prompt = $"OBJECTISOLATIONMODE (0=off, 1=on, ON/OFF) <{enabled}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, and empty input behaves like Enter.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Bad input returns Continue so the prompt stays open for another try.
        if (!TryParseInput(input, out var n) || !IsValidEnabled(n))
        {
            ctx.Msg("OBJECTISOLATIONMODE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.ObjectisolationmodeEnabled = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("OBJECTISOLATIONMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting repairs an out-of-range stored value but does not set LastRun; only Finish
        // sets it.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ObjectisolationmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Programmatic 0/1; returns Continue if invalid so CLI caller can retry.</summary>
    public static CommandResult RunObjectisolationmode(CommandContext ctx)
    {
        // This re-applies the resolved current value. It marks LastRun and changes the stored
        // value only when that value was out of range, replacing it with 0.
        return RunObjectisolationmode(ResolveEnabled(ctx.Settings), ctx);
    }

    public static CommandResult RunObjectisolationmode(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("OBJECTISOLATIONMODE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.ObjectisolationmodeEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.ObjectisolationmodeEnabled))
            settings.ObjectisolationmodeEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.ObjectisolationmodeEnabled))
            return DefaultEnabled;
        return settings.ObjectisolationmodeEnabled;
    }

    /// <summary>
    /// ON and OFF match case-insensitively. Other text is parsed as an integer under the invariant
    /// culture and then the current culture, and the result must still be 0 or 1. So "01" yields 1,
    /// while "2" returns false even though it parses.
    /// </summary>
    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        if (t.Equals("ON", StringComparison.OrdinalIgnoreCase) || t == "1")
        {
            enabled = 1;
            return true;
        }
        if (t.Equals("OFF", StringComparison.OrdinalIgnoreCase) || t == "0")
        {
            enabled = 0;
            return true;
        }

        return (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled) ||
                int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled)) &&
               IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is >= 0 and <= 1;

    /// <summary>
    /// Values other than 0 and 1 are printed as the bare number.
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Shows the resolved value, not the raw stored one, so an out-of-range setting displays as 0.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"OBJECTISOLATIONMODE hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.ObjectisolationmodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"OBJECTISOLATIONMODE = {ResolveEnabled(settings)}.";
}
