/*
 * Reads and updates DraftingSettings.DyndivisCount, an integer limited to 0–2, and sets
 * DyndivisLastRun each time a value is applied. Typed text goes through TryParseCount and then
 * Finish. The static RunDyndivis overloads take an int, check it with IsValidCount, and reach the
 * same Finish. Enter or blank input only reports the status. ResolveCount substitutes the default
 * of 1 for an out-of-range stored value without writing it. EnsureDefaults, run by ReportCurrent
 * and Finish, stores that default.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DYNDIVIS updates <see cref="DraftingSettings.DyndivisCount"/> and
/// <see cref="DraftingSettings.DyndivisLastRun"/>.
/// </summary>
public sealed class DyndivisCommand : CadCommandBase
{
    /// <summary>
    /// The default must lie within 0–2, since it is returned and stored without being checked
    /// again.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "DYNDIVIS";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"DYNDIVIS (hiển thị kích thước động 0–2) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null becomes empty, so null or blank input just reports the status through OnEnter.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("DYNDIVIS: hiển thị kích thước động phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        // No second range check is needed here, because TryParseCount returns true only for values
        // from 0 to 2.
        ctx.Settings.DyndivisCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DYNDIVIS: đã hủy.");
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
        // Only applying a value sets LastRun. Viewing the status through ReportCurrent leaves it
        // as it was.
        ctx.Settings.DyndivisLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the effective value. For example, a stored -3 resolves to 1, which is then
    /// written back and marks LastRun.
    /// </summary>
    public static CommandResult RunDyndivis(CommandContext ctx) =>
        RunDyndivis(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDyndivis(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DYNDIVIS: hiển thị kích thước động phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.DyndivisCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DyndivisCount))
            settings.DyndivisCount = DefaultCount;
    }

    /// <summary>
    /// Read-only: the prompt and status strings use this, so displaying them never alters the
    /// settings.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DyndivisCount))
            return DefaultCount;
        return settings.DyndivisCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // Invariant culture is tried first and the current culture second. If both fail, the out
        // value is 0 and the method returns false.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        // Text such as "3" parses but fails this check. The method returns false while count holds
        // 3, so callers must not use count on false.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"DYNDIVIS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DyndivisLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"DYNDIVIS = {ResolveCount(settings)}.";
}
