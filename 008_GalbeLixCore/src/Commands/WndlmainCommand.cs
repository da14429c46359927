/*
 * Reads and records WndlmainCount, limited to 0 or 1 and defaulting to 1, and sets a
 * WndlmainLastRun flag each time a value is recorded. Typed values arrive through OnText, Enter
 * reports without recording, and the static RunWndlmain overloads record a value for other
 * callers. TryParseCount and IsValidCount hold the 0–1 rule. EnsureDefaults fixes an out-of-range
 * stored value in place, while ResolveCount only reads past it.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>WNDLMAIN (Plan 98) — main window export count. AutoCAD default: 1.</summary>
public sealed class WndlmainCommand : CadCommandBase
{
    /// <summary>
    /// Fallback for any stored count outside MinCount–MaxCount.
    /// </summary>
    public const int DefaultCount = 1;

    public const int MinCount = 0;

    public const int MaxCount = 1;

    public override string Name => "WNDLMAIN";

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value; no stored value is changed yet.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"WNDLMAIN (cửa sổ chính 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter reports the current count, repairing it if invalid, without setting LastRun.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (t.Length == 0)
            return OnEnter(ctx);

        // Unparseable or out-of-range text keeps the command waiting for another entry.
        if (!TryParseCount(t, out int count))
        {
            ctx.Msg("WNDLMAIN: cửa sổ chính phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.WndlmainCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("WNDLMAIN: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Repairs the stored value before printing it, so the report matches the stored setting.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun marks that a value was recorded through this path.
        ctx.Settings.WndlmainLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Records the current value again. Example: a stored 3 resolves to 1, is written as 1, and
    /// LastRun becomes true.
    /// </summary>
    public static CommandResult RunWndlmain(CommandContext ctx) =>
        RunWndlmain(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunWndlmain(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("WNDLMAIN: cửa sổ chính phải là số nguyên từ 0 đến 1.");
            // An invalid count returns Continue and leaves the setting as it was.
            return CommandResult.Continue;
        }

        ctx.Settings.WndlmainCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.WndlmainCount))
            settings.WndlmainCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.WndlmainCount) ? settings.WndlmainCount : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string t = input.Trim();
        // The invariant culture is tried first, then the current culture.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // count keeps the parsed number even when the result is false. Example: "4" gives count 4
        // and false.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"WNDLMAIN hiện tại: count={count}, lastRun={(settings.WndlmainLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"WNDLMAIN = {count}.";
    }
}
