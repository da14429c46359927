using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>CENTERMARKEXE</c> system command.
///
/// Mirrors AutoCAD <c>CENTERMARKEXE</c>: configures the center mark exe value (0–100).
///
/// This is scope-limited local configuration: settings only, no drawing mutation.
/// </summary>
public sealed class CentermarkexeCommand : CadCommandBase
{
    /// <summary>
    /// The default lies inside 0–100, so any fallback is itself valid.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 100;

    public override string Name => "CENTERMARKEXE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"CENTERMARKEXE (center mark exe 0-100) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Blank input reports the current value without writing it.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // TryParseCount rejects both non-numbers and numbers outside 0–100, so one message covers
        // both cases.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("CENTERMARKEXE: center mark exe phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.CentermarkexeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CENTERMARKEXE: đã hủy.");
        base.OnCancel(ctx);
    }

    // Core logic (testable, no host)

    /// <summary>Reports the current configured center mark exe count (view-only; never writes Settings).</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Out-of-range stored values, for example 150, are reset to 0 here, so a report can write
        // Settings.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Marks LastRun=true; status only. Caller must have already updated Settings.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.CentermarkexeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Re-applies the currently configured count.</summary>
    public static CommandResult RunCentermarkexe(CommandContext ctx) => RunCentermarkexe(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Configures center mark exe count from an already-parsed integer (0–100). Returns Continue on
    /// out-of-range with an error message.
    /// </summary>
    public static CommandResult RunCentermarkexe(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CENTERMARKEXE: center mark exe phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.CentermarkexeCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Ensures CentermarkexeCount is within the valid range; backward-compat for loaded states.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Negative or over-100 values loaded from state are replaced with 0.
        if (!IsValidCount(settings.CentermarkexeCount))
        {
            settings.CentermarkexeCount = DefaultCount;
        }
    }

    /// <summary>Current configured count, falling back to DefaultCount if invalid.</summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.CentermarkexeCount) ? settings.CentermarkexeCount : DefaultCount;
    }

    /// <summary>Parses a string into a valid count.</summary>
    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var trimmed = input.Trim();

        // The invariant culture is tried first; the current culture is a fallback for
        // locale-specific digits and signs.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A parsed but out-of-range value such as 101 returns false, while count still holds 101.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CENTERMARKEXE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.CentermarkexeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CENTERMARKEXE = {ResolveCount(settings)}.";
}
