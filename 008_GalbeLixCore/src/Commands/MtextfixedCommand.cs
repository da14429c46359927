/*
 * Stores the MTEXT fixed mode, an integer from 0 to 2 defaulting to 2, in
 * DraftingSettings.MtextfixedCount. Text input is trimmed, and blank input only reports. Other
 * input is parsed by TryParseCount, which combines number parsing with the range check. A valid
 * value is saved, and Finish marks MtextfixedLastRun, prints and redraws. ReportCurrent and Finish
 * repair an invalid stored value to DefaultCount through EnsureDefaults. ResolveCount, used for
 * the prompt and messages, substitutes the default without saving it.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// v3.43 — Chế độ cố định MTEXT:
/// `MTEXTFIXED` (mtextfixed) — default 2. INTEGER 0..2 — `2` (giá trị mặc định).
/// </summary>
public sealed class MtextfixedCommand : CadCommandBase
{
    /// <summary>
    /// Fallback for ResolveCount, and the value EnsureDefaults writes when the stored count is
    /// outside 0..2.
    /// </summary>
    public const int DefaultCount = 2;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "MTEXTFIXED";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"MTEXTFIXED (cố định MTEXT {MinCount}-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input is treated as empty and reported just as Enter is.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        // For example, "3" parses but fails the range test, and so does "-1". Both print the range
        // and return Continue.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg($"MTEXTFIXED: cố định MTEXT phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.MtextfixedCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MTEXTFIXED: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// `MTEXTFIXED` không tham số: báo giá trị hiện tại.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.MtextfixedLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunMtextfixed(CommandContext ctx)
    {
        // Rewrites the resolved value, so a stored 4 is saved as 2 and recorded.
        return RunMtextfixed(ResolveCount(ctx.Settings), ctx);
    }

    /// <summary>
    /// `MTEXTFIXED [count]`: ghi cố định MTEXT từ 0 đến 2.
    /// </summary>
    public static CommandResult RunMtextfixed(int count, CommandContext ctx)
    {
        // Checked here too, because callers of this overload can pass any int.
        if (!IsValidCount(count))
        {
            ctx.Msg($"MTEXTFIXED: cố định MTEXT phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.MtextfixedCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.MtextfixedCount))
        {
            settings.MtextfixedCount = DefaultCount;
        }
    }

    public static int ResolveCount(Drafting.DraftingSettings settings)
    {
        return IsValidCount(settings.MtextfixedCount)
            ? settings.MtextfixedCount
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
        // The invariant culture is tried first, then the current culture as a fallback for its
        // sign symbols.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // Returns false for parsed values outside MinCount..MaxCount, leaving count set to the
        // parsed number.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(Drafting.DraftingSettings settings)
    {
        var current = ResolveCount(settings);
        return $"MTEXTFIXED hiện tại: count={current}, lastRun={(settings.MtextfixedLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(Drafting.DraftingSettings settings)
    {
        var current = ResolveCount(settings);
        return $"MTEXTFIXED = {current}.";
    }
}
