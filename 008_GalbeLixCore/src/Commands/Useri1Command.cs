/*
 * Stores the user integer Useri1Count in the shared DraftingSettings and lets the user view or
 * replace it at the prompt; any int is accepted. Start shows the current value. Empty input only
 * reports it, and a parsed number goes through SetUseri1 to Finish, which sets Useri1LastRun,
 * prints the value and redraws. There is no fallback: EnsureDefaults does nothing and ResolveCount
 * returns the stored value as it is.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// USERI1 — lưu một số nguyên do người dùng nhập để lập trình viên ứng dụng sử dụng. Tham số phải là số nguyên. Giá trị mặc định là 0.
/// </summary>
public sealed class Useri1Command : CadCommandBase
{
    public const int DefaultCount = 0;
    /// <summary>
    /// With the range spanning every int, IsValidCount is true for any int, so only text that fails
    /// to parse is rejected.
    /// </summary>
    public const int MinCount = int.MinValue;
    public const int MaxCount = int.MaxValue;

    public override string Name => "USERI1";

    public override void Start(CommandContext ctx)
    {
        int defaultCount = ResolveCount(ctx.Settings);
        Prompt = $"USERI1 (số nguyên người dùng) <{defaultCount}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);

        // Text such as "abc", "1.5" or "2147483648", which is beyond int.MaxValue, fails both
        // parses and keeps the prompt open.
        if (!TryParseCount(trimmed, out int parsed))
        {
            ctx.Msg("USERI1: cần số nguyên.");
            return CommandResult.Continue;
        }

        return SetUseri1(parsed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("USERI1: đã hủy.");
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
        ctx.Settings.Useri1LastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Takes the same steps as RunUseri1(int); either one can be called without the prompt.
    /// </summary>
    public static CommandResult SetUseri1(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("USERI1: cần số nguyên.");
            return CommandResult.Continue;
        }

        ctx.Settings.Useri1Count = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Writes the current value back unchanged, so its only effect is marking Useri1LastRun,
    /// printing and redrawing.
    /// </summary>
    public static CommandResult RunUseri1(CommandContext ctx) => RunUseri1(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunUseri1(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("USERI1: cần số nguyên.");
            return CommandResult.Continue;
        }

        ctx.Settings.Useri1Count = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Empty because every int is valid here, so there is never a value to repair.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings) { }

    /// <summary>
    /// Returns the stored value directly, with no fallback to DefaultCount.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        return settings.Useri1Count;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        string trimmed = input.Trim();
        // Invariant culture is tried first and the current culture only if that fails;
        // NumberStyles.Integer allows surrounding spaces and a leading sign, so " -42 " gives -42.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Reads the raw stored value, since ResolveCount applies no fallback here.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"USERI1 hiện tại: count={ResolveCount(settings)}, lastRun={(settings.Useri1LastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"USERI1 = {ResolveCount(settings)}.";
}
