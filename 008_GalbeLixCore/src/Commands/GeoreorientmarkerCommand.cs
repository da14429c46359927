/*
 * Reads and writes the GEOREORIENTMARKER setting, an integer held in DraftingSettings and limited
 * to 0..1. Start prompts with the current value; typed text is parsed, stored, and passed to
 * Finish, which sets the LastRun flag and echoes the result, while a bare Enter only reports. A
 * stored value outside the range reads back as the default through ResolveCount and is overwritten
 * with it by EnsureDefaults, so reports show an in-range value. The static Run overloads apply the
 * same range check without any prompt.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD-compatible <c>GEOREORIENTMARKER</c>.
///
/// <para>
/// <c>Georeorientmarker</c> is an INTEGER system variable, default
/// <c>1</c>, range <c>0..1</c>.
/// </para>
///
/// <para>
/// This MVP stores and restores the value through
/// <see cref="Drafting.DraftingSettings.GeoreorientmarkerCount"/>; no
/// marker transform is executed here.
/// </para>
/// </summary>
public sealed class GeoreorientmarkerCommand : CadCommandBase
{
    /// <summary>
    /// Range bounds used by IsValidCount; a stored value outside them is replaced by DefaultCount.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "GEOREORIENTMARKER";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"GEOREORIENTMARKER (định hướng lại marker địa lý 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, and empty input behaves like Enter, reporting without
        // changing anything.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);
        // Any text that does not parse or lies outside 0..1 leaves the command running so the user
        // can try again; for example, "3" parses but fails the range check.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("GEOREORIENTMARKER: định hướng lại marker địa lý phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        // The value is already range-checked by TryParseCount, so it is stored directly before
        // Finish.
        ctx.Settings.GeoreorientmarkerCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GEOREORIENTMARKER: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Repairs an out-of-range stored value before the status line is built.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Set on every successful write, including one that leaves the value unchanged.
        ctx.Settings.GeoreorientmarkerLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the currently resolved value, which also marks LastRun and redraws.
    /// </summary>
    public static CommandResult RunGeoreorientmarker(CommandContext ctx)
        => RunGeoreorientmarker(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunGeoreorientmarker(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("GEOREORIENTMARKER: định hướng lại marker địa lý phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.GeoreorientmarkerCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Unlike ResolveCount, this writes the default back into the settings.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GeoreorientmarkerCount))
            settings.GeoreorientmarkerCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GeoreorientmarkerCount))
            return DefaultCount;
        return settings.GeoreorientmarkerCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        string trimmed = input.Trim();
        // Invariant culture is tried first; current culture is consulted only when that parse
        // fails, not when it succeeds with an out-of-range number.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // Parsing alone is not enough: the result must also fall in 0..1.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Shows the resolved value, so an invalid stored number appears here as the default 1.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"GEOREORIENTMARKER hiện tại: count={ResolveCount(settings)}, "
            + $"lastRun={(settings.GeoreorientmarkerLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"GEOREORIENTMARKER = {ResolveCount(settings)}.";
}
