/*
 * Keeps a 0-to-1 integer setting in the shared DraftingSettings and lets the user view or change
 * it at a prompt. Start builds the prompt from the current value and prints the status. An empty
 * reply only reports the value. Typed text is parsed and range-checked; if valid it is stored, and
 * Finish marks the last run, prints the new value and asks for a redraw. Invalid text prints an
 * error and returns Continue so the prompt stays open. A stored value outside the range is read as
 * DefaultCount and is overwritten with it by EnsureDefaults whenever a report or finish runs.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class SsmstateCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    /// <summary>
    /// The range is inclusive and is checked by IsValidCount; the prompt and error texts also say 0
    /// to 1, so change them together.
    /// </summary>
    public const int MaxCount = 1;

    public override string Name => "SSMSTATE";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"SSMSTATE (trạng thái SSM 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null reply is treated as empty, so it takes the same path as Enter.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("SSMSTATE: trạng thái SSM phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // Only values that passed TryParseCount reach this point, so the EnsureDefaults call
        // inside Finish leaves them unchanged.
        ctx.Settings.SsmstateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SSMSTATE: đã hủy.");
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
        ctx.Settings.SsmstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the current value, and an out-of-range stored value is replaced first; for
    /// example, a stored 5 resolves to 0, which is then stored and recorded.
    /// </summary>
    public static CommandResult RunSsmstate(CommandContext ctx) =>
        RunSsmstate(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunSsmstate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SSMSTATE: trạng thái SSM phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.SsmstateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SsmstateCount))
        {
            settings.SsmstateCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.SsmstateCount) ? settings.SsmstateCount : DefaultCount;
    }

    /// <summary>
    /// The invariant culture is tried first and the current culture second. A number that parses
    /// but lies outside 0..1, such as "2", returns false while count holds 2.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var text = input.Trim();
        if (!int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        var last = settings.SsmstateLastRun ? "true" : "false";
        return $"SSMSTATE hiện tại: count={count}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"SSMSTATE = {ResolveCount(settings)}.";
    }
}
