/*
 * Provides three command classes, each of which reads and sets one value in the shared drafting
 * settings. Start shows the current value and prompts for a new one. Enter reports the value
 * without setting a new one, but EnsureDefaults first resets a stored value that is out of range.
 * Typed input is parsed and validated, then Finish stores it, marks the setting as last run,
 * reports and redraws. The static Run methods give callers the same store-and-finish path without
 * the prompt. Readers go through the Resolve methods, which treat an out-of-range stored value as
 * the default.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>LEGACYCODEEDIT — biến LEGACYCODEEDIT (0/1).</summary>
public sealed class LegacycodeeditCommand : CadCommandBase
{
    /// <summary>
    /// Accepted range is 0 through 1 inclusive; the default is used whenever a stored value falls
    /// outside it.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;
    public override string Name => "LEGACYCODEEDIT";
    /// <summary>
    /// The prompt shows the resolved value, so a bad stored value appears as 0 without being
    /// changed here.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"LEGACYCODEEDIT (chỉnh sửa mã kế thừa 0=tắt 1=bật) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter completes the command after reporting, without setting a new value.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        // Whitespace-only input is treated as Enter.
        if (string.IsNullOrEmpty(input)) return OnEnter(ctx);
        // A rejected entry returns Continue, so the same prompt stays open for another try.
        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("LEGACYCODEEDIT: chỉnh sửa mã kế thừa phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.LegacycodeeditCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LEGACYCODEEDIT: đã hủy.");
        // Prints the cancel note before the base class does its own cancel handling.
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Repairs an out-of-range stored value before reporting it; e.g. a stored 5 becomes 0 and
        // the status says count=0.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set on every finish, even when the value did not change.
        ctx.Settings.LegacycodeeditLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved current value, which in effect repairs a bad stored value and marks
    /// the setting as last run.
    /// </summary>
    public static CommandResult RunLegacycodeedit(CommandContext ctx)
        => RunLegacycodeedit(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunLegacycodeedit(int count, CommandContext ctx)
    {
        // An invalid count is rejected with Continue and leaves settings untouched.
        if (!IsValidCount(count))
        {
            ctx.Msg("LEGACYCODEEDIT: chỉnh sửa mã kế thừa phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.LegacycodeeditCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LegacycodeeditCount))
            settings.LegacycodeeditCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.LegacycodeeditCount)
            ? settings.LegacycodeeditCount
            : DefaultCount;

    /// <summary>
    /// Tries invariant culture first, then the current culture, then checks the range. "1" and " +1
    /// " give 1, while "2" parses but fails the range check, so the result is false even though
    /// count holds 2.
    /// </summary>
    public static bool TryParseCount(string? input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var t = input.Trim();
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Shows the resolved count, so an out-of-range stored value is reported as the default.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"LEGACYCODEEDIT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.LegacycodeeditLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"LEGACYCODEEDIT = {ResolveCount(settings)}.";
}

/// <summary>LEGACYCODESEARCH — biến LEGACYCODESEARCH (0/1).</summary>
public sealed class LegacycodesearchCommand : CadCommandBase
{
    /// <summary>
    /// Same 0 through 1 range and default 0 as the edit setting, applied to the search setting.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;
    public override string Name => "LEGACYCODESEARCH";
    /// <summary>
    /// The prompt default is the resolved value; stored settings are not changed at start.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"LEGACYCODESEARCH (tìm mã kế thừa 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input)) return OnEnter(ctx);
        // An invalid entry keeps the prompt open rather than ending the command.
        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("LEGACYCODESEARCH: tìm mã kế thừa phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.LegacycodesearchCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LEGACYCODESEARCH: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Normalises an out-of-range stored value to 0 before printing the status.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Marks the search setting as last run whenever a value is stored through Finish.
        ctx.Settings.LegacycodesearchLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunLegacycodesearch(CommandContext ctx)
        => RunLegacycodesearch(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunLegacycodesearch(int count, CommandContext ctx)
    {
        // Validation happens before any write, so a rejected count leaves the stored value as it
        // was.
        if (!IsValidCount(count))
        {
            ctx.Msg("LEGACYCODESEARCH: tìm mã kế thừa phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.LegacycodesearchCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LegacycodesearchCount))
            settings.LegacycodesearchCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.LegacycodesearchCount)
            ? settings.LegacycodesearchCount
            : DefaultCount;

    /// <summary>
    /// The same two-culture parse as the edit command; an in-range number is still required, so
    /// "-1" returns false.
    /// </summary>
    public static bool TryParseCount(string? input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var t = input.Trim();
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Status text uses the resolved count and the last-run flag.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"LEGACYCODESEARCH hiện tại: count={ResolveCount(settings)}, lastRun={(settings.LegacycodesearchLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"LEGACYCODESEARCH = {ResolveCount(settings)}.";
}

/// <summary>LEGACYCTRLPICK — biến LEGACYCTRLPICK 0/1.</summary>
public sealed class LegacyctrlpickCommand : CadCommandBase
{
    /// <summary>
    /// Off by default; only 0 and 1 are valid.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "LEGACYCTRLPICK";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        // Besides numbers, the prompt accepts ON and OFF, which TryParseInput maps to 1 and 0.
        Prompt = $"LEGACYCTRLPICK (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input)) return OnEnter(ctx);
        // Any input that does not map to 0 or 1 leaves the command waiting for another answer.
        if (!TryParseInput(input, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("LEGACYCTRLPICK: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }
        ctx.Settings.LegacyctrlpickEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LEGACYCTRLPICK: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Repairs an invalid stored flag to 0 before printing.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Finish always records a last run, whatever value was stored.
        ctx.Settings.LegacyctrlpickLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunLegacyctrlpick(CommandContext ctx)
        => RunLegacyctrlpick(ResolveEnabled(ctx.Settings), ctx);

    /// <summary>
    /// Rejects anything but 0 or 1 without touching settings.
    /// </summary>
    public static CommandResult RunLegacyctrlpick(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("LEGACYCTRLPICK: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }
        ctx.Settings.LegacyctrlpickEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.LegacyctrlpickEnabled))
            settings.LegacyctrlpickEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
        => IsValidEnabled(settings.LegacyctrlpickEnabled)
            ? settings.LegacyctrlpickEnabled
            : DefaultEnabled;

    /// <summary>
    /// ON and OFF match without regard to case, and "1" and "0" match exactly. Other text falls
    /// back to integer parsing, so "01" gives 1 and "+0" gives 0, while "2" fails the final range
    /// check.
    /// </summary>
    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input)) return false;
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
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
        {
            return false;
        }
        return IsValidEnabled(enabled);
    }

    /// <summary>
    /// Valid values are exactly 0 and 1.
    /// </summary>
    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// Labels 0 and 1 with off and on; any other value is printed as a bare number.
    /// </summary>
    public static string FormatEnabled(int enabled)
        => enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture),
        };

    /// <summary>
    /// The resolved value appears twice, once as a number and once as its on or off word.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"LEGACYCTRLPICK hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.LegacyctrlpickLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"LEGACYCTRLPICK = {ResolveEnabled(settings)}.";
}
