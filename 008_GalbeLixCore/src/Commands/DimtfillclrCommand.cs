/*
 * Maintains the color index (0–255) for dimension text fill in DraftingSettings.DimtfillclrCount
 * and copies it into the current dimension style's TextFillColorIndex. Start shows the resolved
 * value. Enter reports it, typed input is parsed, stored and passed to Finish, and RunDimtfillclr
 * gives callers the same path without a prompt. Finish repairs an invalid stored value, sets
 * DimtfillclrLastRun, updates the style with an undo entry when the value differs, then reports
 * and redraws.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMTFILLCLR: màu nền chữ kích thước khi <c>DIMTFILL</c> = 2 (mã màu ACI 0–255).
/// Lưu <see cref="DraftingSettings.DimtfillclrCount"/>.
/// </summary>
public sealed class DimtfillclrCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 255;

    public override string Name => "DIMTFILLCLR";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"DIMTFILLCLR (màu nền chữ dim ACI 0-255) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Blank input routes to OnEnter, so it reports the current value rather than re-prompting.
        if (t.Length == 0)
            return OnEnter(ctx);

        // Covers both unparsable text and numbers like 300 or -1, which TryParseCount also
        // rejects.
        if (!TryParseCount(t, out int count))
        {
            ctx.Msg("DIMTFILLCLR: chỉ số màu nền chữ phải là số nguyên từ 0 đến 255.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimtfillclrCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DIMTFILLCLR: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Unlike ResolveCount, EnsureDefaults writes DefaultCount back when the stored value is
        // out of range.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.DimtfillclrLastRun = true;
        // moi is within 0–255 at this point because EnsureDefaults ran first.
        int moi = ResolveCount(ctx.Settings);
        var kieu = ctx.Document.DimStyles.EnsureCurrent();
        var cu = kieu.TextFillColorIndex;
        // Only a real change updates the style and pushes an undo entry, so repeating the current
        // index adds nothing. Example: style at 0 and moi 7 sets the style to 7; undo restores 0
        // and redo sets 7. The settings field is not part of that entry.
        if (cu != moi)
        {
            kieu.TextFillColorIndex = moi;
            ctx.Undo.Push(new Undo.LambdaUndo(
                "DIMTFILLCLR",
                () => kieu.TextFillColorIndex = cu,
                () => kieu.TextFillColorIndex = moi));
        }
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunDimtfillclr(CommandContext ctx) => RunDimtfillclr(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDimtfillclr(int count, CommandContext ctx)
    {
        // An invalid count returns Continue and leaves the settings and style unchanged.
        if (!IsValidCount(count))
        {
            ctx.Msg("DIMTFILLCLR: chỉ số màu nền chữ phải là số nguyên từ 0 đến 255.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimtfillclrCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DimtfillclrCount))
            settings.DimtfillclrCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.DimtfillclrCount) ? settings.DimtfillclrCount : DefaultCount;
    }

    /// <summary>Parse chỉ số màu ACI 0–255.</summary>
    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // Tries invariant culture, then current culture, and accepts the parsed value only inside
        // 0–255.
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
        return $"DIMTFILLCLR hiện tại: count={count}, lastRun={(settings.DimtfillclrLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"DIMTFILLCLR = {count} (màu nền lót khi DIMTFILL=2, áp cả trên màn hình lẫn bản in).";
    }
}
