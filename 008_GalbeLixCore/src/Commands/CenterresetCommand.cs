using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>CENTERRESET</c> system command.
///
/// Mirrors AutoCAD <c>CENTERRESET</c>: configures the center mark reset value (0 or 1).
///
/// This is scope-limited local configuration: settings only, no drawing mutation.
/// </summary>
public sealed class CenterresetCommand : CadCommandBase
{
    /// <summary>
    /// MaxCount is 1, so only 0 and 1 are accepted.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "CENTERRESET";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"CENTERRESET (reset center mark 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Blank input reports the current value without writing it.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Values outside 0–1, such as 2, are rejected with the same message as text that does not
        // parse.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("CENTERRESET: reset center mark phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.CenterresetCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CENTERRESET: đã hủy.");
        base.OnCancel(ctx);
    }

    // Core logic (testable, no host)

    /// <summary>Reports the current configured center reset count (view-only; never writes Settings).</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Any stored value outside 0–1 is reset to 0 before the report.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Marks LastRun=true; status only. Caller must have already updated Settings.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.CenterresetLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Re-applies the currently configured count.</summary>
    public static CommandResult RunCenterreset(CommandContext ctx) => RunCenterreset(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Configures center reset count from an already-parsed integer (0–1). Returns Continue on
    /// out-of-range with an error message.
    /// </summary>
    public static CommandResult RunCenterreset(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CENTERRESET: reset center mark phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.CenterresetCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Ensures CenterresetCount is within the valid range; backward-compat for loaded states.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Loaded values outside 0–1 are replaced with 0.
        if (!IsValidCount(settings.CenterresetCount))
        {
            settings.CenterresetCount = DefaultCount;
        }
    }

    /// <summary>Current configured count, falling back to DefaultCount if invalid.</summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.CenterresetCount) ? settings.CenterresetCount : DefaultCount;
    }

    /// <summary>Parses a string into a valid count.</summary>
    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var trimmed = input.Trim();

        // The invariant culture is tried first, then the current culture.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A parse can succeed and still return false, for example "5" gives false with count = 5.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CENTERRESET hiện tại: count={ResolveCount(settings)}, lastRun={(settings.CenterresetLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CENTERRESET = {ResolveCount(settings)}.";
}
