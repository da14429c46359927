/*
 * Stores the user integer Useri5Count in the shared DraftingSettings and lets the user view or
 * replace it at the prompt. Start shows the current value. Empty input only reports it, and a
 * parsed number is stored by OnText and passed to Finish, which sets Useri5LastRun, prints the
 * value and redraws. Every int is accepted: IsValidCount always returns true, EnsureDefaults does
 * nothing and ResolveCount returns the stored value unchanged.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// USERI5 — lưu một số nguyên do người dùng nhập để lập trình viên ứng dụng sử dụng. Tham số phải là số nguyên. Giá trị mặc định là 0.
/// </summary>
public sealed class Useri5Command : CadCommandBase
{
    public const int DefaultCount = 0;

    public override string Name => "USERI5";

    public override void Start(CommandContext ctx)
    {
        int defaultCount = ResolveCount(ctx.Settings);
        Prompt = $"USERI5 số nguyên người dùng <{defaultCount}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);

        // Only text that is not an int, such as "abc", "1.5" or a number beyond the int range,
        // fails here and keeps the prompt open.
        if (!TryParseCount(trimmed, out int parsed))
        {
            ctx.Msg("USERI5: số nguyên người dùng phải là số nguyên.");
            return CommandResult.Continue;
        }

        // Stores directly rather than through SetUseri5; since IsValidCount is always true, the
        // result is the same.
        ctx.Settings.Useri5Count = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("USERI5: đã hủy.");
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
        ctx.Settings.Useri5LastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// RunUseri5(int) forwards here; the error branch never runs because every int counts as valid.
    /// </summary>
    public static CommandResult SetUseri5(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("USERI5: số nguyên người dùng phải là số nguyên.");
            return CommandResult.Continue;
        }

        ctx.Settings.Useri5Count = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Writes the current value back unchanged, so its only effect is marking Useri5LastRun,
    /// printing and redrawing.
    /// </summary>
    public static CommandResult RunUseri5(CommandContext ctx) => RunUseri5(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunUseri5(int count, CommandContext ctx) => SetUseri5(count, ctx);

    /// <summary>
    /// Empty because every int is valid here, so nothing ever needs repair.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings) { }

    public static int ResolveCount(DraftingSettings settings)
    {
        return settings.Useri5Count;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        string trimmed = input.Trim();
        // Invariant culture is tried first and the current culture only if that fails;
        // NumberStyles.Integer allows surrounding spaces and a leading sign, so " -3 " gives -3.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>
    /// Always true, so TryParseCount fails only when the text does not parse as an int.
    /// </summary>
    public static bool IsValidCount(int count) => true;

    public static string FormatStatus(DraftingSettings settings) =>
        $"USERI5 hiện tại: count={ResolveCount(settings)}, lastRun={(settings.Useri5LastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"USERI5 = {ResolveCount(settings)}.";
}
