/*
 * Holds the boundary-retain flag in DraftingSettings.HpboundretainEnabled as 0 (off) or 1 (on),
 * defaulting to 0. Typed input may be ON, OFF or an integer. It is validated, stored and passed to
 * Finish, which repairs an invalid stored value, sets HpboundretainLastRun, reports and redraws.
 * Enter or blank text only reports, and the static Run overloads apply a value through the same
 * path without prompting.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class HpboundretainCommand : CadCommandBase
{
    public override string Name => "HPBOUNDRETAIN";
    public const int DefaultEnabled = 0;

    public override void Start(CommandContext ctx)
    {
        // A stored value other than 0 or 1 appears in the prompt as 0.
        int f = ResolveEnabled(ctx.Settings);
        Prompt = $"HPBOUNDRETAIN (0=off, 1=on, ON/OFF) <{f}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        if (!TryParseInput(t, out int newValue) || !IsValidEnabled(newValue))
        {
            ctx.Msg("HPBOUNDRETAIN: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }
        ctx.Settings.HpboundretainEnabled = newValue;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPBOUNDRETAIN: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Writes 0 back when the stored flag is invalid, so later readers of settings see a valid
        // value.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.HpboundretainLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunHpboundretain(CommandContext ctx)
        => RunHpboundretain(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunHpboundretain(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("HPBOUNDRETAIN: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }
        ctx.Settings.HpboundretainEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.HpboundretainEnabled))
            settings.HpboundretainEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
        => IsValidEnabled(settings.HpboundretainEnabled) ? settings.HpboundretainEnabled : DefaultEnabled;

    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string t = input.Trim();
        // Exact "1" and "0" and case-insensitive ON and OFF are matched before any numeric
        // parsing.
        if (t.Equals("ON", StringComparison.OrdinalIgnoreCase) || t == "1") { enabled = 1; return true; }
        if (t.Equals("OFF", StringComparison.OrdinalIgnoreCase) || t == "0") { enabled = 0; return true; }
        // Other integers still get through if they equal 0 or 1, such as "01" or "+1"; "5" parses
        // but returns false.
        return (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled) ||
                int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
               && IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Uses the resolved value, so an invalid stored flag reads as enabled=0 (off) in the status
    /// even before it is repaired.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"HPBOUNDRETAIN hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.HpboundretainLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"HPBOUNDRETAIN = {ResolveEnabled(settings)} (HATCH dùng).";
}
