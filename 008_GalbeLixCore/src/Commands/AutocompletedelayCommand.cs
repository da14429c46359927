/*
 * Keeps the AUTOCOMPLETEDELAY count in ctx.Settings.AutocompletedelayCount, held to 0..10 with 0
 * as the fallback. Typed input goes Start → OnText → TryParseCount → Finish, while Enter alone
 * goes through ReportCurrent and only displays the value. The static Run overloads give other code
 * the same validate, store and Finish path without a prompt. Finish repairs an invalid stored
 * count, sets AutocompletedelayLastRun, echoes the result and asks for a redraw.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>AUTOCOMPLETEDELAY command stub — autocompletedelay delay (0–10).</summary>
public sealed class AutocompletedelayCommand : CadCommandBase
{
    /// <summary>
    /// Fallback used whenever the stored count lies outside MinCount..MaxCount.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 10;

    public override string Name => "AUTOCOMPLETEDELAY";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"AUTOCOMPLETEDELAY (autocompletedelay 0-10) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null is treated as empty text, so both null and a bare Enter report the current value
        // and complete.
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // Unparseable or out-of-range input keeps the command open instead of completing it.
        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("AUTOCOMPLETEDELAY: autocompletedelay phải là số nguyên từ 0 đến 10.");
            return CommandResult.Continue;
        }

        ctx.Settings.AutocompletedelayCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("AUTOCOMPLETEDELAY: đã hủy.");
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
        ctx.Settings.AutocompletedelayLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value. For example, a stored 42 resolves to 0, and that 0 is then
    /// written back and recorded.
    /// </summary>
    public static CommandResult RunAutocompletedelay(CommandContext ctx)
        => RunAutocompletedelay(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunAutocompletedelay(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("AUTOCOMPLETEDELAY: autocompletedelay phải là số nguyên từ 0 đến 10.");
            return CommandResult.Continue;
        }

        ctx.Settings.AutocompletedelayCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Unlike ResolveCount, this writes the default back into settings, so afterwards the stored
    /// count is within range.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AutocompletedelayCount))
            settings.AutocompletedelayCount = DefaultCount;
    }

    /// <summary>
    /// Read-only counterpart of EnsureDefaults: a stored -3 yields 0 and settings are left
    /// untouched.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AutocompletedelayCount))
            return DefaultCount;
        return settings.AutocompletedelayCount;
    }

    /// <summary>
    /// Returns false for text that parses but lies outside 0..10. In that case count still holds
    /// the parsed number, so callers must check the result first.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = default;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= 0 && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"AUTOCOMPLETEDELAY hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AutocompletedelayLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"AUTOCOMPLETEDELAY = {ResolveCount(settings)}.";
}
