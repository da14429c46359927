/*
 * Keeps a 0-or-1 integer in DraftingSettings.FullplotpathCount, with DefaultCount 1 used wherever
 * the stored value falls outside MinCount..MaxCount. Typed text is parsed by TryParseCount and
 * stored; Finish then repairs the value, sets FullplotpathLastRun, echoes the value and redraws.
 * Enter and blank text go through ReportCurrent, which may also repair the stored value but does
 * not mark a run. RunFullplotpath exposes the same store-and-finish path with or without an
 * explicit count.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FULLPLOTPATH — plot file name with full path (0 = no, 1 = yes). Stores
/// <see cref="DraftingSettings.FullplotpathCount"/> (default 1). Persist +
/// echo only.
/// </summary>
public sealed class FullplotpathCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "FULLPLOTPATH";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount shields the prompt from bad stored data; a stored 9 shows as <1>.
        var count = ResolveCount(ctx.Settings);
        Prompt = $"FULLPLOTPATH (đường dẫn plot đầy đủ 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null becomes empty, and empty text reports rather than storing.
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);
        // TryParseCount rejects both non-numbers and numbers outside 0..1, and the setting keeps
        // its earlier value.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("FULLPLOTPATH: đường dẫn plot đầy đủ phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.FullplotpathCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("FULLPLOTPATH: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Unlike Finish, this may rewrite the stored count but leaves the last-run flag as it was.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.FullplotpathLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunFullplotpath(CommandContext ctx) =>
        RunFullplotpath(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunFullplotpath(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("FULLPLOTPATH: đường dẫn plot đầy đủ phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.FullplotpathCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Writes DefaultCount only when the current value fails IsValidCount; a valid 0 or 1 is
        // kept.
        if (!IsValidCount(settings.FullplotpathCount))
            settings.FullplotpathCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.FullplotpathCount)
            ? settings.FullplotpathCount
            : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var trimmed = input.Trim();
        // The current culture is consulted only if the invariant parse fails. "0" is accepted as
        // 0, and "10" parses but is rejected by the range check.
        if (!int.TryParse(trimmed, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer,
                CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) =>
        count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"FULLPLOTPATH hiện tại: count={ResolveCount(settings)}, " +
        $"lastRun={(settings.FullplotpathLastRun ? "true" : "false")}";

    /// <summary>
    /// Echoes the resolved count after a store, for example "FULLPLOTPATH = 0." after the user
    /// types 0.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        $"FULLPLOTPATH = {ResolveCount(settings)}.";
}
