/*
 * Stores a 0–1 integer in DraftingSettings.TabletoolbarCount and changes no entity. Enter or blank
 * input reports the stored count and TabletoolbarLastRun. A valid integer is written, then Finish
 * sets LastRun, prints and redraws. Out-of-range stored values read as DefaultCount and are
 * rewritten by EnsureDefaults.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TABLETOOLBAR — lưu <see cref="DraftingSettings.TabletoolbarCount"/>, không sửa bản vẽ.
/// </summary>
public sealed class TabletoolbarCommand : CadCommandBase
{
    /// <summary>
    /// The default here is 0, so a stored 9 reads as 0 and is rewritten to 0 by EnsureDefaults.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "TABLETOOLBAR";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"TABLETOOLBAR (thanh công cụ bảng 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        // Blank input goes to OnEnter and reports without writing.
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);

        // Both parse failure and a value outside 0..1 land here, returning Continue with settings
        // unchanged.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("TABLETOOLBAR: thanh công cụ bảng phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // Written before Finish, which prints the resolved value it reads back.
        ctx.Settings.TabletoolbarCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TABLETOOLBAR: đã hủy.");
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
        // Marks a run even when the same count is entered again.
        ctx.Settings.TabletoolbarLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Stores the resolved count, which repairs an out-of-range stored value to 0 and sets LastRun.
    /// </summary>
    public static CommandResult RunTabletoolbar(CommandContext ctx)
        => RunTabletoolbar(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunTabletoolbar(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("TABLETOOLBAR: thanh công cụ bảng phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.TabletoolbarCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Changes the stored value only when it is outside 0..1.
        if (!IsValidCount(settings.TabletoolbarCount))
            settings.TabletoolbarCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.TabletoolbarCount))
            return DefaultCount;
        return settings.TabletoolbarCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string trimmed = input.Trim();
        // Parses with the invariant culture first, then with the current culture.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        // Range is checked after parsing, so "3" fails even though it parses.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"TABLETOOLBAR hiện tại: count={ResolveCount(settings)}, lastRun={(settings.TabletoolbarLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"TABLETOOLBAR = {ResolveCount(settings)}.";
}
