/*
 * Keeps an integer setting from 0 to 2 in the shared DraftingSettings, with 0 as the default.
 * Interactive input comes in through Start, OnText and OnEnter, and the static RunDefaultgizmo
 * overloads give other callers the same way to store a value. TryParseCount trims, parses and
 * range-checks the text. An accepted value is written to DefaultgizmoCount, and then Finish sets
 * DefaultgizmoLastRun, prints the recorded value and redraws. A stored value outside the range is
 * never shown: ResolveCount reports 0 in its place, and EnsureDefaults overwrites it with 0 when
 * the command reports or finishes.
 */
using System;
using System.Globalization;

using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DEFAULTGIZMO — BricsCAD LISP <c>DefaultGizmo</c>: số gizmo mặc định 0–2 khi mở bản vẽ mới.
/// </summary>
public sealed class DefaultgizmoCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "DEFAULTGIZMO";

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved count, so a stored 7 appears as <0>.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"DEFAULTGIZMO (gizmo mặc định 0-2) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        // Blank or null input leaves the setting untouched and only reports it, through OnEnter.
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // A parse failure and an out-of-range number both land here, so "5" and "abc" get the same
        // message and nothing is stored.
        if (!TryParseCount(input, out int count))
        {
            ctx.Msg("DEFAULTGIZMO: gizmo mặc định phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.DefaultgizmoCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DEFAULTGIZMO: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Shared end of each accepted write; ReportCurrent leaves DefaultgizmoLastRun as it was, and
    /// only this method sets it.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.DefaultgizmoLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Lệnh đầy đủ với count hiện tại trong settings.</summary>
    public static CommandResult RunDefaultgizmo(CommandContext ctx)
    {
        // Writes the resolved value back, so a stored out-of-range count becomes 0 and LastRun is
        // set; for example, a stored 9 is saved as 0.
        return RunDefaultgizmo(ResolveCount(ctx.Settings), ctx);
    }

    /// <summary>Lệnh đầy đủ: validate và lưu (LastRun = true).</summary>
    public static CommandResult RunDefaultgizmo(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DEFAULTGIZMO: gizmo mặc định phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.DefaultgizmoCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DefaultgizmoCount))
            settings.DefaultgizmoCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DefaultgizmoCount))
            return DefaultCount;

        return settings.DefaultgizmoCount;
    }

    /// <summary>Số nguyên 0–2 (InvariantCulture trước, sau đó CurrentCulture).</summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // NumberStyles.Integer allows surrounding whitespace and a leading sign but no decimal
        // point or group separator, so "+2" gives 2 while "1.0" fails under both cultures.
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

        // When parsing succeeds but the value is out of range, count keeps that value (for example
        // -1) and the method returns false.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count is >= MinCount and <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        string lastRun = settings.DefaultgizmoLastRun ? "true" : "false";
        return $"DEFAULTGIZMO hiện tại: count={count}, lastRun={lastRun}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"DEFAULTGIZMO = {count}.";
    }
}
