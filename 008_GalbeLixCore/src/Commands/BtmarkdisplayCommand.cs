/*
 * Stores a 0/1 display setting for block tag markers in DraftingSettings and reports it. Start
 * shows the resolved value as the prompt default, and OnText validates a reply. Finish repairs the
 * settings, marks the last run and redraws. The static RunBtmarkdisplay overloads give the CLI the
 * same validate, store and Finish path. ResolveCount substitutes 1 for an out-of-range stored
 * value on read, and EnsureDefaults writes that 1 back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// **BTMARKDISPLAY**(**B**LOCK **T**ag **MARK** disp**LAY**) — điều khiển widget **Display Tag Markers** trong Dynamic Block Authoring (**0**/**1**). Substrate tùy chọn hiển thị dấu khối; không vẽ lên viewport.
public sealed class BtmarkdisplayCommand : CadCommandBase
{
    /// <summary>
    /// 0 is a valid stored value meaning off, so this default only replaces values outside 0–1, for
    /// example 3 becomes 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "BTMARKDISPLAY";

    public override void Start(CommandContext ctx)
    {
        int n = ResolveCount(ctx.Settings);
        Prompt = $"BTMARKDISPLAY (hiển thị dấu khối 0-1) <{n}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);
        // Replies such as "2" or "on" fail here, and Continue keeps the prompt open.
        if (!TryParseCount(t, out int count))
        {
            ctx.Msg("BTMARKDISPLAY: hiển thị dấu khối phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.BtmarkdisplayCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BTMARKDISPLAY: đã hủy.");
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
        // The last-run flag is set only on this path; OnEnter just reports.
        ctx.Settings.BtmarkdisplayLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunBtmarkdisplay(CommandContext ctx)
    {
        // This records the resolved value again, so an invalid stored value is replaced by 1 and
        // the run is marked.
        return RunBtmarkdisplay(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunBtmarkdisplay(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("BTMARKDISPLAY: hiển thị dấu khối phải là số nguyên từ 0 đến 1.");
            // Invalid CLI values return Continue rather than Cancelled, matching the interactive
            // path.
            return CommandResult.Continue;
        }

        ctx.Settings.BtmarkdisplayCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BtmarkdisplayCount))
            settings.BtmarkdisplayCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BtmarkdisplayCount))
            return DefaultCount;
        return settings.BtmarkdisplayCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        string t = input.Trim();
        // Invariant parsing is tried first, with the current culture as a fallback. Leading signs
        // and spaces are accepted, so "-0" parses to 0 and is valid.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// The status line shows the resolved value, so an invalid stored value already appears as 1
    /// here.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"BTMARKDISPLAY hiện tại: count={ResolveCount(settings)}, lastRun={(settings.BtmarkdisplayLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"BTMARKDISPLAY = {ResolveCount(settings)}.";
}
