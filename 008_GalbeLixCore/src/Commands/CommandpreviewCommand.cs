/*
 * Manages a single on/off setting kept in DraftingSettings.CommandpreviewCount, where 0 and 1 are
 * the only valid values. Start builds the prompt from the resolved current value and prints the
 * status. Typed text is parsed and range-checked by TryParseCount, stored, and then passed to
 * Finish, which repairs the stored value, sets the last-run flag, reports and redraws. Bare Enter
 * or blank text only reports the current state. The static Run overloads let other code apply a
 * value without the prompt, and displayed values go through ResolveCount, so an out-of-range
 * stored value shows as the default.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// COMMANDPREVIEW — bật (1) / tắt (0) xem trước lệnh khi đang gõ (pick-first ghost).
/// </summary>
public sealed class CommandpreviewCommand : CadCommandBase
{
    /// <summary>
    /// Fallback used whenever the stored count lies outside MinCount..MaxCount, both for display in
    /// ResolveCount and for repair in EnsureDefaults.
    /// </summary>
    public const int DefaultCount = 1; // mặc định bật xem trước
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "COMMANDPREVIEW";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"COMMANDPREVIEW (xem trước lệnh 0=tắt 1=bật) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, so it reports the current state instead of throwing.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("COMMANDPREVIEW: xem trước lệnh phải là số nguyên từ 0 đến 1.");
            // Continue keeps the command active so the user can type again instead of the command
            // ending on bad input.
            return CommandResult.Continue;
        }

        ctx.Settings.CommandpreviewCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("COMMANDPREVIEW: đã hủy.");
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
        // The flag is set after EnsureDefaults, so the status line printed later pairs
        // lastRun=true with a valid count.
        ctx.Settings.CommandpreviewLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunCommandpreview(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        return RunCommandpreview(count, ctx);
    }

    public static CommandResult RunCommandpreview(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("COMMANDPREVIEW: xem trước lệnh phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.CommandpreviewCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Repairs the stored value in place, whereas ResolveCount only substitutes the default for
        // display; for example, a stored 5 is overwritten with 1.
        if (!IsValidCount(settings.CommandpreviewCount))
            settings.CommandpreviewCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CommandpreviewCount))
            return DefaultCount;

        return settings.CommandpreviewCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Invariant culture is tried first, then the current culture. A number that parses but is
        // out of range, such as 2, still makes the method return false, with count holding the
        // parsed 2.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        return $"COMMANDPREVIEW hiện tại: count={count}, lastRun={(settings.CommandpreviewLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        return $"COMMANDPREVIEW = {count}.";
    }
}
