/*
 * Reads and updates DraftingSettings.DyninfotooltipsCount, an integer limited to 0–1, and sets
 * DyninfotooltipsLastRun once a value is applied. Typed input is parsed by TryParseCount and
 * passed to Finish. The static RunDyninfotooltips overloads validate an int and reach the same
 * Finish. Enter or blank input only reports the status. ResolveCount shows 1 in place of an
 * out-of-range stored value without writing it. EnsureDefaults, called from ReportCurrent and
 * Finish, stores that 1.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DYNINFOTOOLTIPS updates <see cref="DraftingSettings.DyninfotooltipsCount"/> and
/// <see cref="DraftingSettings.DyninfotooltipsLastRun"/>.
/// </summary>
public sealed class DyninfotooltipsCommand : CadCommandBase
{
    /// <summary>
    /// The default must stay within MinCount..MaxCount, since it is returned and stored without a
    /// further check.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "DYNINFOTOOLTIPS";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"DYNINFOTOOLTIPS (dynamic info tooltips 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text becomes empty, so it goes to OnEnter, which only reports the status and
        // completes.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("DYNINFOTOOLTIPS: dynamic info tooltips phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // TryParseCount already enforced the 0–1 range, so the value is stored as is and Finish
        // sets LastRun and redraws.
        ctx.Settings.DyninfotooltipsCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DYNINFOTOOLTIPS: đã hủy.");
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
        // Only applying a value reaches this line, so LastRun stays unchanged when the status is
        // merely viewed.
        ctx.Settings.DyninfotooltipsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the effective value. For example, a stored 4 resolves to 1, which is then stored
    /// and marks LastRun.
    /// </summary>
    public static CommandResult RunDyninfotooltips(CommandContext ctx) =>
        RunDyninfotooltips(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDyninfotooltips(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DYNINFOTOOLTIPS: dynamic info tooltips phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DyninfotooltipsCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DyninfotooltipsCount))
            settings.DyninfotooltipsCount = DefaultCount;
    }

    /// <summary>
    /// Read-only counterpart of EnsureDefaults, used by the prompt and status text so formatting
    /// never modifies the settings.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DyninfotooltipsCount))
            return DefaultCount;
        return settings.DyninfotooltipsCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // Invariant culture is tried before the current culture. If both fail, count is 0 and the
        // method returns false.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        // A parsed number outside 0–1, such as "2", makes the method return false while count
        // still holds 2. Callers must ignore count in that case.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"DYNINFOTOOLTIPS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DyninfotooltipsLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"DYNINFOTOOLTIPS = {ResolveCount(settings)}.";
}
