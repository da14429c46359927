/*
 * Command that stores a DIMSHO value of 0 or 1 in DraftingSettings.DimshoCount and reports it.
 * Typed input goes through TryParseCount and then Finish, which also sets DimshoLastRun; Enter or
 * blank input only reports, after EnsureDefaults repairs an out-of-range stored value. RunDimsho
 * offers the same store-and-finish path to callers outside the prompt.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD-style DIMSHO. Choose whether linear/aligned dimension live values
/// update while dragging grips: 0=No, 1=Yes.
/// </summary>
public sealed class DimshoCommand : CadCommandBase
{
    /// <summary>
    /// Fallback used whenever the stored count lies outside MinCount..MaxCount.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "DIMSHO";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount only reads, so showing the prompt never rewrites an invalid stored value.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"DIMSHO (hiển thị dim khi kéo {MinCount}-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as blank, and blank text behaves exactly like Enter.
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
        {
            return OnEnter(ctx);
        }

        if (!TryParseCount(t, out var count))
        {
            ctx.Msg($"DIMSHO: hiển thị dim khi kéo phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimshoCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// AutoCAD Annotate config: cancel should not arm the last-run replay flag.
    /// </summary>
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DIMSHO: đã hủy.");
        // DimshoLastRun is left untouched here; in this class only Finish sets it.
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Repairs an invalid stored count before reporting, but leaves DimshoLastRun as it was.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.DimshoLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the current resolved value, so an invalid stored count is replaced by 1 and the
    /// run is marked as finished.
    /// </summary>
    public static CommandResult RunDimsho(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        return RunDimsho(current, ctx);
    }

    public static CommandResult RunDimsho(int count, CommandContext ctx)
    {
        // An out-of-range count prints the range message and returns Continue without touching the
        // settings.
        if (!IsValidCount(count))
        {
            ctx.Msg($"DIMSHO: hiển thị dim khi kéo phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimshoCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DimshoCount))
        {
            settings.DimshoCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.DimshoCount)
            ? settings.DimshoCount
            : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var t = input.Trim();
        // Invariant culture first, current culture second; "2" parses but fails the range check,
        // so this returns false.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        // E.g. count 1 with the flag unset gives "DIMSHO hiện tại: count=1, lastRun=false".
        return $"DIMSHO hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DimshoLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"DIMSHO = {ResolveCount(settings)}.";
    }
}
