/*
 * Keeps a mode of 0 or 1 in DraftingSettings.DefplstyletblCount, with 0 as the default. OnText
 * trims the input and parses it with TryParseCount. On success it stores the value and calls
 * Finish, which sets DefplstyletblLastRun, prints the recorded value and redraws. Empty input and
 * OnEnter only report through ReportCurrent, which resets an invalid stored value to 0 before
 * printing. The static RunDefplstyletbl overloads repeat the validate-and-store path for callers
 * that hold a number instead of text.
 */
using System;
using System.Globalization;

using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DEFPLSTYLETBL — LISP <c>DefPlStyleTable</c> (BricsCAD): chế độ đường dẫn CTB/STB mặc định 0–1.
/// </summary>
public sealed class DefplstyletblCommand : CadCommandBase
{
    /// <summary>
    /// The valid range is MinCount to MaxCount inclusive, and DefaultCount is used whenever the
    /// stored value falls outside it.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "DEFPLSTYLETBL";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        // ResolveCount masks bad stored values, so the prompt never shows a number outside 0 to 1.
        Prompt = $"DEFPLSTYLETBL (chế độ đường dẫn 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Text such as "2", "-1" or "x" is rejected here, and the setting keeps its previous
        // value.
        if (!TryParseCount(input, out int count))
        {
            ctx.Msg("DEFPLSTYLETBL: chế độ đường dẫn phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DefplstyletblCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DEFPLSTYLETBL: đã hủy.");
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
        ctx.Settings.DefplstyletblLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Lệnh đầy đủ với count hiện tại.</summary>
    public static CommandResult RunDefplstyletbl(CommandContext ctx)
    {
        // Round-trips the resolved value: a stored 4 is written back as 0, and LastRun becomes
        // true.
        return RunDefplstyletbl(ResolveCount(ctx.Settings), ctx);
    }

    /// <summary>Lệnh đầy đủ: validate và lưu (LastRun = true).</summary>
    public static CommandResult RunDefplstyletbl(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DEFPLSTYLETBL: chế độ đường dẫn phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DefplstyletblCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DefplstyletblCount))
            settings.DefplstyletblCount = DefaultCount;
    }

    /// <summary>
    /// Reads without writing, unlike EnsureDefaults, so status text can be built without changing
    /// settings.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DefplstyletblCount))
            return DefaultCount;

        return settings.DefplstyletblCount;
    }

    /// <summary>Số nguyên 0–1 (InvariantCulture trước, sau đó CurrentCulture).</summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // If the invariant parse fails, the same text is tried again under the current culture,
        // whose sign symbols may differ. Success under either one continues to the range check.
        if (!int.TryParse(
                trimmed,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out count)
            && !int.TryParse(
                trimmed,
                NumberStyles.Integer,
                CultureInfo.CurrentCulture,
                out count))
            return false;

        // A number that parses but is out of range returns false while still leaving that number
        // in count.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count is >= MinCount and <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        string lastRun = settings.DefplstyletblLastRun ? "true" : "false";
        return $"DEFPLSTYLETBL hiện tại: count={count}, lastRun={lastRun}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"DEFPLSTYLETBL = {count}.";
    }
}
