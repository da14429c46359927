/*
 * Keeps the AUTOPLACEMENT value in ctx.Settings.AutoplacementCount, limited to 0 or 1. Unlike its
 * sibling commands it falls back to 1. Start shows the current value, and OnText parses and stores
 * a reply before finishing. Enter alone just reports through ReportCurrent. Finish repairs an
 * invalid stored value, sets AutoplacementLastRun, echoes the value and redraws. The static
 * RunAutoplacement overloads share that validation and completion path.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>AUTOPLACEMENT command stub — autoplacement placement count (0–1).</summary>
public sealed class AutoplacementCommand : CadCommandBase
{
    /// <summary>
    /// Fallback of 1, so an out-of-range stored value reads and repairs as 1 rather than 0.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "AUTOPLACEMENT";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"AUTOPLACEMENT (autoplacement 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null and blank replies both behave like Enter and only report the current value.
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // Rejected input, including in-range-looking text such as "-1", leaves settings unchanged
        // and keeps the prompt active.
        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("AUTOPLACEMENT: autoplacement phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AutoplacementCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("AUTOPLACEMENT: đã hủy.");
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
        ctx.Settings.AutoplacementLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// An invalid stored value such as 7 resolves to 1, and that 1 is written back and recorded.
    /// </summary>
    public static CommandResult RunAutoplacement(CommandContext ctx)
        => RunAutoplacement(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunAutoplacement(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("AUTOPLACEMENT: autoplacement phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AutoplacementCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Writes the fallback of 1 into settings when the stored value is not 0 or 1.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AutoplacementCount))
            settings.AutoplacementCount = DefaultCount;
    }

    /// <summary>
    /// Reads without writing: a stored 7 is reported as 1 while settings still hold 7.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AutoplacementCount))
            return DefaultCount;
        return settings.AutoplacementCount;
    }

    /// <summary>
    /// Parses with the invariant culture, then the current culture. The result is true only for 0
    /// or 1.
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
        => $"AUTOPLACEMENT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AutoplacementLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"AUTOPLACEMENT = {ResolveCount(settings)}.";
}
