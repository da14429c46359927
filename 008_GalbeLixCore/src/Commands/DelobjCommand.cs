/*
 * Stores an object cleanup level from 0 to 3 in DraftingSettings.DelobjCount, with 3 as the
 * default; the class summary lists what each level names. Typed text is trimmed and checked by
 * TryParseCount, then written and passed to Finish, which sets DelobjLastRun, prints the labelled
 * value and redraws. Empty input or Enter only prints the status through ReportCurrent.
 * ResolveCount reports a stored value outside the range as 3, and EnsureDefaults overwrites it
 * with 3.
 */
using System;
using System.Globalization;

using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DELOBJ — BricsCAD LISP <c>DelObj</c>: xóa object không dùng khi mở bản vẽ (mặc định 3 = both).
///
/// Giá trị xóa: 0 = keep all, 1 = delete isolate objects, 2 = delete unreferenced objects,
/// 3 = delete unreferenced + isolate objects.
/// </summary>
public sealed class DelobjCommand : CadCommandBase
{
    /// <summary>
    /// Unlike DefaultgizmoCommand and DefplstyletblCommand, the fallback here is the highest level
    /// rather than 0.
    /// </summary>
    public const int DefaultCount = 3;
    public const int MinCount = 0;
    public const int MaxCount = 3;

    public override string Name => "DELOBJ";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        // The prompt lists the meaning of each level next to the resolved current value, for
        // example <3> when the stored value is out of range.
        Prompt =
            $"DELOBJ object cleanup level <{current}> (0=keep all, 1=isolates, 2=unreferenced, 3=both):";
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

        // The same message covers unparsable text and numbers outside 0 to 3.
        if (!TryParseCount(input, out int count))
        {
            ctx.Msg("DELOBJ: mức xóa đối tượng phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.DelobjCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DELOBJ: đã hủy.");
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
        ctx.Settings.DelobjLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Lệnh đầy đủ với count hiện tại trong settings.</summary>
    public static CommandResult RunDelobj(CommandContext ctx)
    {
        // Writes back the result of ResolveCount, so a stored 8 becomes 3 and DelobjLastRun turns
        // true.
        return RunDelobj(ResolveCount(ctx.Settings), ctx);
    }

    /// <summary>Lệnh đầy đủ: validate và lưu (LastRun = true).</summary>
    public static CommandResult RunDelobj(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DELOBJ: mức xóa đối tượng phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.DelobjCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DelobjCount))
            settings.DelobjCount = DefaultCount;
    }

    /// <summary>
    /// Only reads; callers that need the stored field corrected call EnsureDefaults instead.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DelobjCount))
            return DefaultCount;

        return settings.DelobjCount;
    }

    /// <summary>Số nguyên 0–3 (InvariantCulture trước, sau đó CurrentCulture).</summary>
    public static bool TryParseCount(string input, out int count)
    {
        // count starts at 0 so that it has a value when the input is blank and the method returns
        // early.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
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

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count is >= MinCount and <= MaxCount;
    }

    public static string FormatDelobjLabel(int count)
    {
        // Maps each level to its label. Any other number falls back to its invariant-culture
        // digits, so 9 gives "9".
        return count switch
        {
            0 => "0 (keep all)",
            1 => "1 (delete isolates)",
            2 => "2 (delete unreferenced)",
            3 => "3 (delete both)",
            _ => count.ToString(CultureInfo.InvariantCulture),
        };
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        string lastRun = settings.DelobjLastRun ? "true" : "false";
        // Prints both the raw number and the label, so level 2 reads "count=2 2 (delete
        // unreferenced)".
        return $"DELOBJ hiện tại: count={count} {FormatDelobjLabel(count)}, lastRun={lastRun}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        // The recorded line uses only the label, for example "DELOBJ = 3 (delete both).".
        return $"DELOBJ = {FormatDelobjLabel(count)}.";
    }
}
