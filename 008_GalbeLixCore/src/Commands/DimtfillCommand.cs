/*
 * Maintains the dimension text fill mode (0–2) in DraftingSettings.DimtfillCount and copies it
 * into the current dimension style. Start shows the resolved value. Enter reports it, while a
 * typed value is parsed, stored and handed to Finish; RunDimtfill does the same without prompting.
 * Finish repairs an invalid stored value, sets DimtfillLastRun, then writes the value into the
 * style returned by DimStyles.EnsureCurrent with an undo entry.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMTFILL: tô nền chữ kích thước (<c>DIMTFILL</c>). 0=none, 1=nền=nền vẽ, 2=nền=màu tô.
/// Lưu <see cref="DraftingSettings.DimtfillCount"/>.
/// </summary>
public sealed class DimtfillCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "DIMTFILL";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"DIMTFILL (tô nền chữ kích thước 0-2) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Empty input behaves exactly like Enter: it reports the current value and completes.
        if (t.Length == 0)
            return OnEnter(ctx);

        // TryParseCount fails both on non-numbers and on numbers outside 0–2, so one message
        // covers both.
        if (!TryParseCount(t, out int count))
        {
            ctx.Msg("DIMTFILL: tô nền chữ kích thước phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimtfillCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DIMTFILL: đã hủy.");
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
        ctx.Settings.DimtfillLastRun = true;
        // Resolved after EnsureDefaults, so moi is always within 0–2.
        int moi = ResolveCount(ctx.Settings);
        var kieu = ctx.Document.DimStyles.EnsureCurrent();
        var cu = kieu.TextFillMode;
        // The style and undo stack are touched only when the value actually changes, so entering
        // the value already in the style adds no undo entry. Example: style at 0 and moi 2 sets
        // the style to 2; undo sets it back to 0 and redo sets 2. The undo entry covers only the
        // style's TextFillMode, not the settings field.
        if (cu != moi)
        {
            kieu.TextFillMode = moi;
            ctx.Undo.Push(new Undo.LambdaUndo(
                "DIMTFILL",
                () => kieu.TextFillMode = cu,
                () => kieu.TextFillMode = moi));
        }
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunDimtfill(CommandContext ctx) => RunDimtfill(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDimtfill(int count, CommandContext ctx)
    {
        // Invalid counts return Continue and change neither the settings nor the style.
        if (!IsValidCount(count))
        {
            ctx.Msg("DIMTFILL: tô nền chữ kích thước phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimtfillCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DimtfillCount))
            settings.DimtfillCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        // Reads without repairing. A stored 5 reports 0 (DefaultCount) but remains stored.
        return IsValidCount(settings.DimtfillCount) ? settings.DimtfillCount : DefaultCount;
    }

    /// <summary>Parse chỉ số chế độ tô nền 0–2.</summary>
    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // Tries invariant culture, then current culture. The range is checked after parsing.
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
        int count = ResolveCount(settings);
        return $"DIMTFILL hiện tại: count={count}, lastRun={(settings.DimtfillLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"DIMTFILL = {count} (lót nền sau chữ kích thước, áp cả trên màn hình lẫn bản in, cùng DIMTFILLCLR).";
    }
}
