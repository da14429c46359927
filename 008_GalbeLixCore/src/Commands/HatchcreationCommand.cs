/*
 * Implements the HATCHCREATION command, which reads one integer from 0 to 1 into
 * HatchcreationCount in the drawing settings. Start shows the current value as the prompt default.
 * Enter or blank text reports the state and completes, bad text prints an error and keeps the
 * command running, and a valid value is stored and passed to Finish. Finish repairs an
 * out-of-range stored value, sets HatchcreationLastRun, prints the recorded value and redraws.
 * Static helpers let other code run the same steps without a prompt.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>Lệnh CAD HATCHCREATION: nhận số nguyên 0-1 và ghi vào thiết lập bản vẽ.</summary>
public sealed class HatchcreationCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "HATCHCREATION";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount falls back to 0 without touching settings, so a stored 7 shows as <0>.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"HATCHCREATION (hatchcreation 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty and so behaves like Enter.
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw)) return OnEnter(ctx);
        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("HATCHCREATION: hatchcreation phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.HatchcreationCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HATCHCREATION: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Unlike Start, this writes the default back into settings when the stored count is invalid,
    /// and it leaves HatchcreationLastRun unchanged.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.HatchcreationLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunHatchcreation(CommandContext ctx) =>
        RunHatchcreation(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// A count of 2 prints the error and returns Continue with settings unchanged.
    /// </summary>
    public static CommandResult RunHatchcreation(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("HATCHCREATION: hatchcreation phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.HatchcreationCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.HatchcreationCount)) settings.HatchcreationCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.HatchcreationCount) ? settings.HatchcreationCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var raw = input.Trim();
        // The invariant culture is tried first, then the current culture; on failure TryParse
        // leaves count at 0, while a parsed 2 returns false with count still 2.
        if (!int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(raw, out count)) return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Uses the resolved value, so an invalid stored count is shown as 0.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"HATCHCREATION hiện tại: count={ResolveCount(settings)}, lastRun={(settings.HatchcreationLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"HATCHCREATION = {ResolveCount(settings)}.";
}
