/*
 * Shows and stores a whole-number setting in DraftingSettings.ReporthistCount, limited to the
 * range 0 to 32767. The interactive flow shows the resolved value in the prompt. Enter only
 * reports it, while valid typed input is stored and then passed to Finish, which sets
 * ReporthistLastRun, prints the recorded value and redraws. RunReporthist takes the same
 * store-and-finish path without parsing text. ResolveCount and EnsureDefaults replace an
 * out-of-range stored value with 0: the first only for display, the second by writing 0 back.
 */
using System.Globalization;
using GalbeLix.Core;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// REPORTHIST (số mục lịch sử báo cáo).
/// One-shot. Default 0. Persist qua <see cref="DraftingSettings.ReporthistCount"/>.
/// </summary>
public sealed class ReporthistCommand : CadCommandBase
{
    /// <summary>
    /// The default lies inside the range, so EnsureDefaults only rewrites stored values below 0 or
    /// above 32767.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    /// <summary>
    /// "40000" parses as an int but fails IsValidCount, so TryParseCount returns false and the user
    /// is asked again.
    /// </summary>
    public const int MaxCount = 32767;

    public override string Name => "REPORTHIST";

    public override void Start(CommandContext ctx)
    {
        int count = ResolveCount(ctx.Settings);
        Prompt = $"REPORTHIST (số mục lịch sử báo cáo 0–{MaxCount}) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        if (!TryParseCount(t, out int count))
        {
            ctx.Msg($"REPORTHIST: số mục lịch sử báo cáo phải là số nguyên từ 0 đến {MaxCount}.");
            return CommandResult.Continue;
        }

        // TryParseCount has already range-checked this value, so EnsureDefaults in Finish leaves
        // it as it is.
        ctx.Settings.ReporthistCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("REPORTHIST: đã hủy.");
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
        ctx.Settings.ReporthistLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunReporthist(CommandContext ctx) =>
        RunReporthist(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunReporthist(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"REPORTHIST: số mục lịch sử báo cáo phải là số nguyên từ 0 đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.ReporthistCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ReporthistCount))
            settings.ReporthistCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.ReporthistCount) ? settings.ReporthistCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string trimmed = input.Trim();
        // An input such as "99999999999" overflows int, both parses fail and false is returned.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive: 0 and 32767 are accepted, -1 and 32768 are rejected.
    /// </summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"REPORTHIST hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ReporthistLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"REPORTHIST = {ResolveCount(settings)}.";
}
