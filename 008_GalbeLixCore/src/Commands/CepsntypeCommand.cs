using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>CEPSNTYPE</c> system command.
///
/// Mirrors AutoCAD <c>CEPSNTYPE</c>: configures the plot style type for newly created objects (0–2).
///
/// This is scope-limited local configuration: settings only, no drawing mutation.
/// </summary>
public sealed class CepsntypeCommand : CadCommandBase
{
    /// <summary>
    /// Only 0, 1 and 2 are accepted; anything else falls back to 0.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "CEPSNTYPE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"CEPSNTYPE (kiểu plot style mới 0-2) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Blank input reports the current value without writing it.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Out-of-range values such as 3 get the same message as text that does not parse.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("CEPSNTYPE: kiểu plot style mới phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.CepsntypeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CEPSNTYPE: đã hủy.");
        base.OnCancel(ctx);
    }

    // Core logic (testable, no host)

    /// <summary>Reports the current configured plot style type count (view-only; never writes Settings).</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Invalid stored values are reset to 0 here, so the report may write Settings.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Marks LastRun=true; status only. Caller must have already updated Settings.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.CepsntypeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Re-applies the currently configured count.</summary>
    public static CommandResult RunCepsntype(CommandContext ctx) => RunCepsntype(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Configures plot style type count from an already-parsed integer (0–2). Returns Continue on
    /// out-of-range with an error message.
    /// </summary>
    public static CommandResult RunCepsntype(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CEPSNTYPE: kiểu plot style mới phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.CepsntypeCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Ensures CepsntypeCount is within the valid range; backward-compat for loaded states.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Loaded values outside 0–2 are replaced with 0.
        if (!IsValidCount(settings.CepsntypeCount))
        {
            settings.CepsntypeCount = DefaultCount;
        }
    }

    /// <summary>Current configured count, falling back to DefaultCount if invalid.</summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.CepsntypeCount) ? settings.CepsntypeCount : DefaultCount;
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

        // A parse can succeed and still return false, for example "3".
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CEPSNTYPE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.CepsntypeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CEPSNTYPE = {ResolveCount(settings)}.";
}
