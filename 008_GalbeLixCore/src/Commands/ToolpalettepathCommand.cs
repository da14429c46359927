/*
 * Stores a path mode in ToolpalettepathCount, an integer from MinCount to MaxCount (0 to 1) with a
 * default of 0. OnText parses through TryParseCount and hands off to Finish. Finish restores the
 * default for an invalid stored value, sets ToolpalettepathLastRun and redraws. Enter and blank
 * text report the state instead. RunToolpalettepath reuses Finish for callers that supply a value,
 * or reuse the current one, without prompting.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class ToolpalettepathCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "TOOLPALETTEPATH";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"TOOLPALETTEPATH (chế độ đường dẫn {MinCount}-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Empty or whitespace input, including null text, becomes a report of the current state
        // and completes the command.
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg($"TOOLPALETTEPATH: chế độ đường dẫn phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        // Only values that passed the range check reach this assignment.
        ctx.Settings.ToolpalettepathCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TOOLPALETTEPATH: đã hủy.");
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
        // Runs before FormatRecorded. The message would show the resolved value anyway, but this
        // step also saves it.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ToolpalettepathLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunToolpalettepath(CommandContext ctx) =>
        RunToolpalettepath(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunToolpalettepath(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"TOOLPALETTEPATH: chế độ đường dẫn phải là số nguyên từ {MinCount} đến {MaxCount}.");
            // Returns Continue on an out-of-range count, without writing the settings or marking a
            // run.
            return CommandResult.Continue;
        }

        ctx.Settings.ToolpalettepathCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ToolpalettepathCount))
            settings.ToolpalettepathCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        // A stored 3 reads as 0 here, while the field itself keeps 3 until EnsureDefaults runs.
        if (!IsValidCount(settings.ToolpalettepathCount))
            return DefaultCount;
        return settings.ToolpalettepathCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        var parsed = int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                     || int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count);
        if (!parsed)
            return false;

        return IsValidCount(count);
    }

    /// <summary>
    /// Inclusive at both ends, so exactly 0 and 1 pass.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var n = ResolveCount(settings);
        var last = settings.ToolpalettepathLastRun ? "true" : "false";
        return $"TOOLPALETTEPATH hiện tại: count={n}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var n = ResolveCount(settings);
        return $"TOOLPALETTEPATH = {n}.";
    }
}
