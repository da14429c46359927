/*
 * Stores a 0/1 horizontal-text flag for block parameters in DraftingSettings and reports it. Start
 * shows the current value as the prompt default, and OnText parses and validates a reply. Finish
 * then repairs the settings, marks the last run and redraws. The static RunBptexthorizontal
 * overloads reach Finish the same way for the CLI, while ResolveCount substitutes 1 on read and
 * EnsureDefaults writes it back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// **BPTEXTHORIZONTAL**(**B**LOCK **P**arameter **TEXT**) — ngữ cảnh **chữ ngang** giữ ribbon / Dynamic Block Authoring. Reply **0** hoặc **1**; không vẽ chữ lên viewport.
public sealed class BptexthorizontalCommand : CadCommandBase
{
    /// <summary>
    /// Because 0 is inside the valid range, a stored 0 is kept as off and never replaced by this
    /// default. Only values such as 2 or -1 fall back to 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "BPTEXTHORIZONTAL";

    public override void Start(CommandContext ctx)
    {
        int n = ResolveCount(ctx.Settings);
        Prompt = $"BPTEXTHORIZONTAL (chữ ngang 0-1) <{n}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);
        // A reply of "2" or "yes" fails here, and the command keeps waiting with Continue.
        if (!TryParseCount(t, out int count))
        {
            ctx.Msg("BPTEXTHORIZONTAL: chữ ngang phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.BptexthorizontalCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BPTEXTHORIZONTAL: đã hủy.");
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
        // Only this path sets the last-run flag; the Enter report does not.
        ctx.Settings.BptexthorizontalLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunBptexthorizontal(CommandContext ctx)
    {
        // This re-records the resolved value, so a stray stored 5 becomes 1 and the last-run flag
        // is set.
        return RunBptexthorizontal(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunBptexthorizontal(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("BPTEXTHORIZONTAL: chữ ngang phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.BptexthorizontalCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BptexthorizontalCount))
            settings.BptexthorizontalCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BptexthorizontalCount))
            return DefaultCount;
        return settings.BptexthorizontalCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        string t = input.Trim();
        // The current culture is consulted only when invariant parsing fails. Signs and
        // surrounding spaces are accepted, so " 1 " is valid and "-1" fails the range check.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// The resolved value is displayed, so an invalid stored value shows as 1 even before
    /// EnsureDefaults writes it back.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"BPTEXTHORIZONTAL hiện tại: count={ResolveCount(settings)}, lastRun={(settings.BptexthorizontalLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"BPTEXTHORIZONTAL = {ResolveCount(settings)}.";
}
