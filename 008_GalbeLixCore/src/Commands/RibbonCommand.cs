/*
 * Implements an interactive command that reads and stores a 0/1 ribbon flag on the drafting
 * settings without touching any ribbon UI. Start shows the current value, Enter reports it
 * unchanged, and typed text is parsed into 0 or 1 and stored before Finish marks the run and
 * redraws. Reads go through ResolveEnabled, which substitutes the default 0 for any invalid stored
 * value, and EnsureDefaults writes that fallback back before a report. The static RunRibbon
 * overloads let other code apply a value without the prompt flow.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CAD "RIBBON" flag (0 = off, 1 = on). Stored on DraftingSettings only;
/// the ribbon UI is not opened by this command.
/// </summary>
public sealed class RibbonCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "RIBBON";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveEnabled(ctx.Settings);
        Prompt = $"RIBBON (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        // A rejected entry returns Continue, so the prompt stays open for another try instead of
        // ending the command.
        if (!TryParseInput(t, out int value) || !IsValidEnabled(value))
        {
            ctx.Msg("RIBBON: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }
        // The value is written before Finish, which then only repairs, marks and reports it.
        ctx.Settings.RibbonEnabled = value;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("RIBBON: đã hủy.");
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
        ctx.Settings.RibbonLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunRibbon(CommandContext ctx)
        => RunRibbon(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunRibbon(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("RIBBON: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }
        ctx.Settings.RibbonEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.RibbonEnabled)) settings.RibbonEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
        => IsValidEnabled(settings.RibbonEnabled) ? settings.RibbonEnabled : DefaultEnabled;

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var t = input.Trim();
        // ON and OFF match in any letter case; the literal strings "1" and "0" are accepted before
        // the general integer parse.
        if (t.Equals("ON", StringComparison.OrdinalIgnoreCase) || t == "1") { enabled = 1; return true; }
        if (t.Equals("OFF", StringComparison.OrdinalIgnoreCase) || t == "0") { enabled = 0; return true; }
        // Other integer spellings reach this point, for example "01" parses to 1. If both parses
        // fail, TryParse leaves enabled at 0, while "2" parses but is then rejected below.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled) &&
            !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
            return false;
        return IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// Values outside 0 and 1 are printed as plain invariant digits with no label.
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Shows the resolved value, so a stored invalid value prints as 0 (off) even before
    /// EnsureDefaults repairs it.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"RIBBON hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.RibbonLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"RIBBON = {ResolveEnabled(settings)} (chưa mở ribbon UI).";
}
