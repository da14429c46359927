/*
 * Reads and sets EXPLMODE, an integer limited to 0 or 1 with a default of 1, stored in
 * DraftingSettings next to a last-run flag. ResolveCount substitutes the default when the stored
 * value is out of range, and EnsureDefaults writes that substitution back. ReportCurrent and
 * Finish both call EnsureDefaults before printing. Typed input is parsed and range-checked, then
 * Finish sets the flag, prints the value and redraws.
 */
using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Command EXPLMODE — chế độ EXPLODE (0-1) cho đối tượng phức tạp.
///
/// 0 = EXPLODE không giữ nguyên gốc (mất property gốc)
/// 1 = EXPLODE giữ nguyên loại đối tượng gốc (mặc định)
/// </summary>
public sealed class ExplmodeCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "EXPLMODE";

    public override void Start(CommandContext ctx)
    {
        var el = ResolveCount(ctx.Settings);

        Prompt = $"EXPLMODE (chế độ explode 0-1) <{el}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw)) return OnEnter(ctx);

        // Non-numbers and out-of-range integers such as 2 both fail here and keep the prompt open.
        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg($"EXPLMODE: chế độ explode phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.ExplmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("EXPLMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// EnsureDefaults runs first, so the printed value is never an out-of-range one.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ExplmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value; a stored 7 resolves to 1, which is then written back.
    /// </summary>
    public static CommandResult RunExplmode(CommandContext ctx) =>
        RunExplmode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunExplmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"EXPLMODE: chế độ explode phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.ExplmodeCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Repairs the stored value in place; for example, -1 becomes 1.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ExplmodeCount))
            settings.ExplmodeCount = DefaultCount;
    }

    /// <summary>
    /// Read-only counterpart of EnsureDefaults: a stored 3 is reported as 1 without changing the
    /// settings.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.ExplmodeCount) ? settings.ExplmodeCount : DefaultCount;
    }

    /// <summary>
    /// Tries the invariant culture first, then the current culture; a parsed number still fails
    /// unless it passes IsValidCount.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var raw = input.Trim();
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"EXPLMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ExplmodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"EXPLMODE = {ResolveCount(settings)}.";
}
