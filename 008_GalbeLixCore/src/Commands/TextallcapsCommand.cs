/*
 * Stores a 0/1 switch in DraftingSettings.TextallcapsCount and, through ApDungNeuBat, upper-cases
 * newly entered TEXT/MTEXT strings when the switch resolves to 1. Every read goes through
 * ResolveCount, so an out-of-range stored value acts as DefaultCount without being written.
 * EnsureDefaults is what writes the default back, and both ReportCurrent and Finish call it before
 * printing. Typed input is parsed and stored, then Finish marks TextallcapsLastRun and redraws.
 * Enter or blank input only reports and leaves LastRun as it was.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>TEXTALLCAPS</c>: bật chế độ chữ HOA tự động khi nhập TEXT / MTEXT.
/// Chỉ lưu cờ vào <see cref="DraftingSettings"/>, không đụng vào CadText.Content
/// của text đã tồn tại. Áp dụng khi nhập mới qua <see cref="ApDungNeuBat"/>.
/// </summary>
public sealed class TextallcapsCommand : CadCommandBase
{
    /// <summary>
    /// Off by default, so ApDungNeuBat returns its input unchanged until 1 is stored.
    /// </summary>
    public const int DefaultCount = 0;
    /// <summary>
    /// Inclusive bounds used by IsValidCount, so only 0 and 1 are accepted.
    /// </summary>
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "TEXTALLCAPS";

    public override void Start(CommandContext ctx)
    {
        var settings = ctx.Settings;
        var current = ResolveCount(settings);
        // The value in angle brackets is the resolved one, so a stored 7 is shown as <0>.
        Prompt = $"TEXTALLCAPS (textallcaps 0-1) <{current}>:";
        ctx.Msg(FormatStatus(settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Blank input behaves like Enter: it reports and completes without storing anything.
        if (string.IsNullOrEmpty(t))
        {
            return OnEnter(ctx);
        }

        if (!TryParseCount(t, out var parsed))
        {
            ctx.Msg("TEXTALLCAPS: textallcaps phải là số nguyên từ 0 đến 1.");
            // Continue keeps the command open so the user can type again, for example after
            // entering 2.
            return CommandResult.Continue;
        }

        // TryParseCount has already range-checked parsed, so the EnsureDefaults call in Finish
        // leaves it unchanged.
        ctx.Settings.TextallcapsCount = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TEXTALLCAPS: đã hủy.");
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
        // Only Finish sets this flag, so the Enter path never marks a run.
        ctx.Settings.TextallcapsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Stores the resolved value again, so a stored 3 becomes 0, and LastRun is set.
    /// </summary>
    public static CommandResult RunTextallcaps(CommandContext ctx)
        => RunTextallcaps(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunTextallcaps(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("TEXTALLCAPS: textallcaps phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.TextallcapsCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.TextallcapsCount))
        {
            settings.TextallcapsCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.TextallcapsCount)
            ? settings.TextallcapsCount
            : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var t = input.Trim();
        // Invariant culture is tried first and the current culture second. NumberStyles.Integer
        // accepts surrounding whitespace and a leading sign, so "+1" parses to 1.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            // When int.TryParse fails, it sets count to 0 and overwrites the earlier DefaultCount.
            return false;
        }

        // An out-of-range number returns false but still leaves its value in count, so "5" gives
        // count 5, and callers must check the result first.
        return IsValidCount(count);
    }

    /// <summary>Áp dụng toggle lên chữ vừa nhập TEXT/MTEXT theo ngôn ngữ VI.</summary>
    public static string ApDungNeuBat(string chu, DraftingSettings settings)
    {
        // The comparison with 1 is exact and happens after resolution, so a stored 0 or any
        // invalid value returns chu unchanged. When the switch is on, chu must not be null because
        // ToUpper is called on it.
        if (ResolveCount(settings) != 1)
        {
            return chu;
        }

        // Uses Vietnamese culture casing, so "đường" becomes "ĐƯỜNG".
        return chu.ToUpper(CultureInfo.GetCultureInfo("vi-VN"));
    }

    public static bool IsValidCount(int count)
        => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        // Writes lowercase true/false explicitly, because bool.ToString would give True/False.
        return $"TEXTALLCAPS hiện tại: count={ResolveCount(settings)}, "
            + $"lastRun={(settings.TextallcapsLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"TEXTALLCAPS = {ResolveCount(settings)} "
            + "(chữ vừa nhập ở TEXT và MTEXT thành chữ HOA).";
    }
}
