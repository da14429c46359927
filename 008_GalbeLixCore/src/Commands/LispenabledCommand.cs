using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LISPENABLED — flag stored in '<c>LispenabledCount</c>' (<c>int</c>; range <c>0-1</c>; default: <c>1</c>).
/// Enter reports the current value; a valid number is stored and reported. Prompt: LISPENABLED (lispenabled 0-1) <c>&lt;count&gt;</c>:.
///
/// No geometry — user command only.
/// </summary>
public sealed class LispenabledCommand : CadCommandBase
{
    /// <summary>Default <c>LispenabledCount</c>.</summary>
    public const int DefaultCount = 1;

    /// <summary>Minimum <c>0</c>.</summary>
    public const int MinCount = 0;

    /// <summary>Maximum <c>1</c> — valid range <c>0-1</c>.</summary>
    public const int MaxCount = 1;

    public override string Name => "LISPENABLED";

    /// <summary>
    /// The prompt shows the resolved value, so an out-of-range stored count appears as the default
    /// 1 without the stored value being rewritten.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        var cur = ResolveCount(ctx.Settings);
        Prompt = $"LISPENABLED (lispenabled 0-1) <{cur}>:";

        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Bare Enter reports the current count.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null text counts as empty, so it falls through to the same report as a bare Enter
        // instead of throwing.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // An unparseable or out-of-range entry keeps the prompt open with Continue and leaves the
        // stored count untouched.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("LISPENABLED: lispenabled phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.LispenabledCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LISPENABLED: đã hủy.");
        base.OnCancel(ctx);
    }

    // ── public helpers ───────────────────────────────────────────────────────

    /// <summary>Write current count to the message channel.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Mark Lispenabled as ran and report.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Defaults are repaired before the flag and message so the recorded value always matches
        // what is stored afterwards.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.LispenabledLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Headless entry point: re-applies the currently resolved count.
    /// </summary>
    public static CommandResult RunLispenabled(CommandContext ctx)
        => RunLispenabled(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Headless run with an explicit count, bypassing the typed prompt.
    /// </summary>
    public static CommandResult RunLispenabled(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("LISPENABLED: lispenabled phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.LispenabledCount = count;
        return Finish(ctx);
    }

    /// <summary>Reset an invalid stored count to the default.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LispenabledCount))
            settings.LispenabledCount = DefaultCount;
    }

    /// <summary>Resolve the active Lispenabled (default when count is invalid).</summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LispenabledCount))
            return DefaultCount;
        return settings.LispenabledCount;
    }

    /// <summary>
    /// Parse count from user input — accepts integer tokens.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        // The out value is reset first so that a rejected input always leaves count at 0, never a
        // partial parse.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var s = input.Trim();
        // Invariant culture is tried first; the current culture is only a fallback, so "1" is read
        // the same on every machine.
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // A number that parses but lies outside 0-1, such as 2, still fails here.
        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive, so only 0 and 1 pass.
    /// </summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var resolved = ResolveCount(settings);
        return $"LISPENABLED hiện tại: count={resolved}, "
             + $"lastRun={(settings.LispenabledLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var resolved = ResolveCount(settings);
        return $"LISPENABLED = {resolved}.";
    }
}
