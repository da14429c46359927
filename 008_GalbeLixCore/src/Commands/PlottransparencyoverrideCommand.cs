/*
 * Keeps PlottransparencyoverrideCount, a whole number limited to 0–2, in DraftingSettings. Start
 * and the status text read it through ResolveCount, which substitutes 0 for an out-of-range stored
 * value without writing it. ReportCurrent and Finish call EnsureDefaults first, which does write 0
 * back. Typed text is parsed and range-checked by TryParseCount, then stored and passed to Finish,
 * which sets the last-run flag, echoes and redraws. The static RunPlottransparencyoverride
 * overloads apply the same range check to a value supplied in code.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// PLOTTRANSPARENCYOVERRIDE — tham số số học giới hạn 0–2.
/// </summary>
public sealed class PlottransparencyoverrideCommand : CadCommandBase
{
    /// <summary>
    /// DefaultCount is the fallback for an invalid stored value and is also what count holds when
    /// the input is blank.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "PLOTTRANSPARENCYOVERRIDE";

    public override void Start(CommandContext ctx)
    {
        int count = ResolveCount(ctx.Settings);
        Prompt = $"PLOTTRANSPARENCYOVERRIDE (ghi đè độ trong suốt khi plot 0–2) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Text that fails to parse and numbers outside 0–2 both land here, for example "abc" or
        // "3", and the command stays open.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("PLOTTRANSPARENCYOVERRIDE: ghi đè độ trong suốt khi plot phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.PlottransparencyoverrideCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PLOTTRANSPARENCYOVERRIDE: đã hủy.");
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
        ctx.Settings.PlottransparencyoverrideLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved count: a stored 5 resolves to 0, so 0 is written back and the
    /// last-run flag is set.
    /// </summary>
    public static CommandResult RunPlottransparencyoverride(CommandContext ctx)
        => RunPlottransparencyoverride(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunPlottransparencyoverride(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("PLOTTRANSPARENCYOVERRIDE: ghi đè độ trong suốt khi plot phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.PlottransparencyoverrideCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PlottransparencyoverrideCount))
            settings.PlottransparencyoverrideCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PlottransparencyoverrideCount))
            return DefaultCount;
        return settings.PlottransparencyoverrideCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // The invariant culture is tried first and the current culture only as a fallback, so
        // plain digits such as "2" parse the same way everywhere.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A number that parses but is out of range returns false while count still holds it; for
        // example "7" gives false with count 7, and OnText ignores count on false.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"PLOTTRANSPARENCYOVERRIDE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.PlottransparencyoverrideLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"PLOTTRANSPARENCYOVERRIDE = {ResolveCount(settings)}.";
}
