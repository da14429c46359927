/*
 * Records the GRIPSUBOBJMODE value, limited to 0–2, in ctx.Settings together with a flag saying
 * the command has run. Typed text is validated by TryParseCount and committed by Finish. Enter or
 * blank input only reports the status. An out-of-range stored value is replaced by DefaultCount
 * (0), either written back through EnsureDefaults before reporting or finishing, or substituted
 * only for display through ResolveCount, as Start does when it builds the prompt's default.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class GripsubobjmodeCommand : CadCommandBase
{
    /// <summary>
    /// DefaultCount must lie inside MinCount..MaxCount, because the fallback paths return it
    /// without checking it again.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "GRIPSUBOBJMODE";

    public override void Start(CommandContext ctx)
    {
        int c = ResolveCount(ctx.Settings);
        Prompt = $"GRIPSUBOBJMODE (chế độ grip subobject {MinCount}–{MaxCount}) <{c.ToString(CultureInfo.InvariantCulture)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // TryParseCount already enforces the range, so "3" fails here just like non-numeric text,
        // and the prompt stays open.
        if (!TryParseCount(input, out int n))
        {
            ctx.Msg($"GRIPSUBOBJMODE: chế độ grip subobject phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.GripsubobjmodeCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GRIPSUBOBJMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// The flag is set only after EnsureDefaults, and the message shows the resolved count. For
    /// example, after the user enters 2 the output is "GRIPSUBOBJMODE = 2."
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.GripsubobjmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunGripsubobjmode(CommandContext ctx)
        => RunGripsubobjmode(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Static entry point: it validates first, so a bad count leaves the settings untouched and
    /// returns Continue instead of Completed.
    /// </summary>
    public static CommandResult RunGripsubobjmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg(
                $"GRIPSUBOBJMODE: chế độ grip subobject phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.GripsubobjmodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GripsubobjmodeCount))
            settings.GripsubobjmodeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.GripsubobjmodeCount) ? settings.GripsubobjmodeCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string t = input.Trim();
        // Invariant culture is tried first and the current culture second; overflow fails both, so
        // the result is false rather than a wrapped value.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Reports the resolved value, not the raw field, so a stored 9 shows as count=0.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"GRIPSUBOBJMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.GripsubobjmodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"GRIPSUBOBJMODE = {ResolveCount(settings)}.";
}
