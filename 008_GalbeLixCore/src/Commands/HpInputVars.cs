/*
 * Two console commands each keep one integer hatch setting in the shared DraftingSettings:
 * HpdlgmodeCommand keeps a mode from 0 to 2, and HpdoubleCommand keeps an on/off flag of 0 or 1.
 * When used interactively, Start builds the prompt from the resolved value and Enter only reports.
 * Typed text is parsed, validated and stored, then handed to Finish; invalid text returns
 * Continue, so the command keeps running. The static Run overloads give other code the same
 * validate, store and Finish path without prompting. Finish repairs an out-of-range stored value,
 * marks the setting as run, reports and redraws.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class HpdlgmodeCommand : CadCommandBase
{
    public override string Name => "HPDLGMODE";
    /// <summary>
    /// Stands in whenever the stored mode is outside MinCount..MaxCount: ResolveCount substitutes
    /// it without writing, and EnsureDefaults writes it back into settings.
    /// </summary>
    public const int DefaultCount = 2;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value, so a stored 7 appears as <2> while the setting
        // itself still holds 7 until Enter or Finish repairs it.
        int f = ResolveCount(ctx.Settings);
        Prompt = $"HPDLGMODE hatch dialog mode <{f}> (0=RibbonOnly, 1=Always, 2=Never):";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null or blank input is treated as Enter: it reports the current value and completes
        // without changing the setting.
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        if (!TryParseCount(t, out int newValue))
        {
            ctx.Msg("HPDLGMODE: mức hatch dialog mode phải là số nguyên từ 0 đến 2.");
            // Continue keeps the command waiting for another entry instead of ending it.
            return CommandResult.Continue;
        }
        ctx.Settings.HpdlgmodeCount = newValue;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPDLGMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Writes the default back if the stored value is out of range, so the report and the
        // stored value agree afterwards.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set on every successful Finish, even when the stored value did not change.
        ctx.Settings.HpdlgmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value, which ResolveCount keeps within 0..2, so this overload
    /// reaches Finish and replaces an invalid stored mode with 2.
    /// </summary>
    public static CommandResult RunHpdlgmode(CommandContext ctx)
        => RunHpdlgmode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunHpdlgmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("HPDLGMODE: mức hatch dialog mode phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }
        ctx.Settings.HpdlgmodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.HpdlgmodeCount))
            settings.HpdlgmodeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.HpdlgmodeCount) ? settings.HpdlgmodeCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        // Blank input returns false with count left at 0.
        if (string.IsNullOrWhiteSpace(input)) return false;
        string t = input.Trim();
        // Invariant culture is tried first, then the current culture, and NumberStyles.Integer
        // allows a leading sign, so "+1" gives 1. A number that parses but lies outside 0..2, such
        // as 5, returns false while count still holds 5.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatHpdlgmodeLabel(int count) => count switch
    {
        0 => "0 (RibbonOnly)",
        1 => "1 (Always)",
        2 => "2 (Never)",
        _ => count.ToString(CultureInfo.InvariantCulture)
    };

    public static string FormatStatus(DraftingSettings settings)
        => $"HPDLGMODE hiện tại: count={ResolveCount(settings)} {FormatHpdlgmodeLabel(ResolveCount(settings))}, lastRun={(settings.HpdlgmodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => "HPDLGMODE = " + FormatHpdlgmodeLabel(ResolveCount(settings)) + " (có nơi khác đọc).";
}

public sealed class HpdoubleCommand : CadCommandBase
{
    public override string Name => "HPDOUBLE";
    public const int DefaultEnabled = 0;

    public override void Start(CommandContext ctx)
    {
        int f = ResolveEnabled(ctx.Settings);
        Prompt = $"HPDOUBLE (0=off, 1=on, ON/OFF) <{f}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        if (!TryParseInput(t, out int newValue) || !IsValidEnabled(newValue))
        {
            ctx.Msg("HPDOUBLE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }
        ctx.Settings.HpdoubleEnabled = newValue;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPDOUBLE: đã hủy.");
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
        ctx.Settings.HpdoubleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunHpdouble(CommandContext ctx)
        => RunHpdouble(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunHpdouble(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("HPDOUBLE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }
        ctx.Settings.HpdoubleEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.HpdoubleEnabled))
            settings.HpdoubleEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
        => IsValidEnabled(settings.HpdoubleEnabled) ? settings.HpdoubleEnabled : DefaultEnabled;

    public static bool TryParseInput(string? input, out int enabled)
    {
        // enabled starts at the default, so blank input returns false with 0 in the out value.
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string t = input.Trim();
        // ON and OFF are matched ignoring case, so "on" and "Off" work; exact "1" and "0" are
        // caught here before numeric parsing.
        if (t.Equals("ON", StringComparison.OrdinalIgnoreCase) || t == "1") { enabled = 1; return true; }
        if (t.Equals("OFF", StringComparison.OrdinalIgnoreCase) || t == "0") { enabled = 0; return true; }
        // Other numeric forms fall through to parsing, so "01" or "+1" yields 1, while "2" parses
        // but fails the 0-or-1 check and returns false.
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

    public static string FormatStatus(DraftingSettings settings)
        => $"HPDOUBLE hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.HpdoubleLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"HPDOUBLE = {ResolveEnabled(settings)} (HATCH dùng).";
}
