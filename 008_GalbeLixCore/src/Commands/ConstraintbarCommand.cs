/*
 * Drives the document's geometric constraint bar visibility from a 0–1 count kept in
 * DraftingSettings.ConstraintbarCount, accepting either a number or an S/H keyword at the prompt.
 * Every accepted input stores the count and calls Finish. Finish repairs an invalid count, sets
 * ConstraintbarLastRun, copies the count into ProjectDocument.Constraints.GeometricBarsVisible
 * through ApplyVisibility and reports both values. ApplyVisibility pushes an undo entry only when
 * the document flag actually changes. Status lines read the flag from the document, so they show
 * the real bar state even when it differs from the stored count.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Hiện/ẩn tất cả thanh ràng buộc hình học (CONSTRAINTBAR 0–1; <c>S</c>/<c>H</c>).</summary>
public sealed class ConstraintbarCommand : CadCommandBase
{
    /// <summary>Giá trị mặc định (1 = hiện tất cả thanh ràng buộc hình học).</summary>
    public const int DefaultCount = 1;

    /// <summary>Số đếm tối thiểu (0 = ẩn).</summary>
    public const int MinCount = 0;

    /// <summary>Số đếm tối đa (1 = hiện).</summary>
    public const int MaxCount = 1;

    public override string Name => "CONSTRAINTBAR";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"CONSTRAINTBAR (thanh ràng buộc 0-1) <{current}> [S(howall)/H(ideall)]:";
        // Uses the two-argument FormatStatus so the startup line includes the document's current
        // bar state next to the stored count.
        ctx.Msg(FormatStatus(ctx.Settings, ctx.Document));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var normalized = (text ?? "").Trim();
        if (string.IsNullOrEmpty(normalized))
            return OnEnter(ctx);

        // Numbers are tried before keywords, so "1" and "0" never reach TryParseVisibility. Text
        // such as "2" fails both and falls through to the error message.
        if (TryParseCount(normalized, out var count))
        {
            ctx.Settings.ConstraintbarCount = count;
            return Finish(ctx);
        }

        if (TryParseVisibility(normalized, out var visible))
        {
            ctx.Settings.ConstraintbarCount = visible ? 1 : 0;
            return Finish(ctx);
        }

        ctx.Msg("CONSTRAINTBAR: thanh ràng buộc phải là số nguyên từ 0 đến 1 (hoặc S hiện tất cả / H ẩn tất cả).");
        return CommandResult.Continue;
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CONSTRAINTBAR: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo trạng thái thanh ràng buộc hiện tại (lệnh CONSTRAINTBAR không tham số hoặc Enter khi không chờ nhập).</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings, ctx.Document));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ConstraintbarLastRun = true;
        // EnsureDefaults runs first, so a stored count of 9 becomes 1 and the bars are shown. Any
        // nonzero resolved count means visible.
        ApplyVisibility(ctx, ResolveCount(ctx.Settings) != 0);
        ctx.Msg(FormatApplied(ctx.Settings, ctx.Document));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Dùng giá trị hiện tại trong <see cref="DraftingSettings.ConstraintbarCount"/>.</summary>
    public static CommandResult RunConstraintbar(CommandContext ctx) =>
        RunConstraintbar(ResolveCount(ctx.Settings), ctx);

    /// <summary>Đặt CONSTRAINTBAR count mới.</summary>
    public static CommandResult RunConstraintbar(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CONSTRAINTBAR: thanh ràng buộc phải là số nguyên từ 0 đến 1 (hoặc S hiện tất cả / H ẩn tất cả).");
            return CommandResult.Continue;
        }

        ctx.Settings.ConstraintbarCount = count;
        return Finish(ctx);
    }

    /// <summary>Gọi từ S (hiện) / H (ẩn); lưu count 1/0.</summary>
    public static CommandResult SetVisible(CommandContext ctx, bool visible)
    {
        // Both 1 and 0 are in range, so this path skips the IsValidCount check used by
        // RunConstraintbar.
        ctx.Settings.ConstraintbarCount = visible ? 1 : 0;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ConstraintbarCount))
            settings.ConstraintbarCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ConstraintbarCount))
            return DefaultCount;
        return settings.ConstraintbarCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool TryParseVisibility(string input, out bool visible)
    {
        visible = false;
        // Unlike TryParseCount, null input is accepted here by substituting an empty string, which
        // then returns false.
        var t = (input ?? "").Trim();
        if (t.Length == 0)
            return false;
        // AutoCAD: có thể gõ chuỗi dài; chỉ ký tự đầu quyết định
        if (t.StartsWith("S", StringComparison.OrdinalIgnoreCase))
        {
            visible = true;
            return true;
        }

        if (t.StartsWith("H", StringComparison.OrdinalIgnoreCase))
        {
            visible = false;
            return true;
        }

        // Text starting with neither letter, including digits, returns false with visible left
        // false.
        return false;
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Reads the live document flag rather than the settings, so it reflects the values written by
    /// ApplyVisibility and its undo entry.
    /// </summary>
    public static bool ResolveVisible(Document.ProjectDocument doc) => doc.Constraints.GeometricBarsVisible;

    public static string StateWord(bool visible) => visible ? "hiện" : "ẩn";

    public static string FormatStatus(DraftingSettings settings) =>
        $"CONSTRAINTBAR hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ConstraintbarLastRun ? "true" : "false")}";

    public static string FormatStatus(DraftingSettings settings, Document.ProjectDocument doc) =>
        FormatStatus(settings) + ", bars=" + StateWord(ResolveVisible(doc));

    public static string FormatApplied(DraftingSettings settings, Document.ProjectDocument doc) =>
        $"CONSTRAINTBAR = {ResolveCount(settings)} (thanh ràng buộc hình học đang {StateWord(ResolveVisible(doc))}).";

    private static void ApplyVisibility(CommandContext ctx, bool visible)
    {
        var store = ctx.Document.Constraints;
        var before = store.GeometricBarsVisible;
        // No change means no write and no undo entry, so choosing the same state twice does not
        // add to the undo stack.
        if (before == visible)
            return;

        store.GeometricBarsVisible = visible;
        // The lambdas capture the store and both flag values. The first puts back the earlier flag
        // and the second reapplies the new one, each followed by a redraw.
        ctx.Undo.Push(new Undo.LambdaUndo(
            "CONSTRAINTBAR",
            () =>
            {
                store.GeometricBarsVisible = before;
                ctx.Redraw();
            },
            () =>
            {
                store.GeometricBarsVisible = visible;
                ctx.Redraw();
            }));
    }
}
