using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>TRAYTIMEOUT</c> command — record the <c>TRAYTIMEOUT</c> setting
/// (seconds a system tray notification stays visible).
///
/// <para><b>Observable behaviour:</b></para>
/// <list type="bullet">
/// <item><c>TRAYTIMEOUT</c> (no arg) → prompt hint and report the current stored value;</item>
/// <item><c>TRAYTIMEOUT 0</c> through <c>10</c> → record in
///   <see cref="DraftingSettings.TraytimeoutCount"/>;</item>
/// <item>Enter at the prompt → report the current value without changing it;</item>
/// <item>Any other value (out of range or invalid) → Continue
///   (stay at prompt) without changing state.</item>
/// </list>
/// </summary>
public sealed class TraytimeoutCommand : CadCommandBase
{
    /// <summary>Canonical command name.</summary>
    public override string Name => "TRAYTIMEOUT";

    /// <summary>
    /// Minimum integer value of <c>TRAYTIMEOUT</c> — 0.
    /// </summary>
    public const int MinCount = 0;

    /// <summary>
    /// Maximum integer value of <c>TRAYTIMEOUT</c> — 10.
    /// </summary>
    public const int MaxCount = 10;

    /// <summary>
    /// Default <c>TRAYTIMEOUT</c> count when no valid value
    /// has been recorded — 5.
    /// </summary>
    public const int DefaultCount = 5;

    /// <summary>
    /// Print the prompt; report the current TRAYTIMEOUT setting.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        // ResolveCount is used instead of the raw field, so an out-of-range stored value appears
        // in the prompt as the default 5. Start only reads settings and never writes them.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"TRAYTIMEOUT (thời gian chờ tray 0-10) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Empty Enter reports the current TRAYTIMEOUT setting and
    /// returns <see cref="CommandResult.Completed"/>.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>
    /// Parse an integer value; valid in the range 0..10. Invalid
    /// input is rejected and the command stays at the prompt.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, so a null or whitespace-only entry takes the same path as
        // a bare Enter and completes with a report instead of an error.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        // TryParseCount rejects both non-integers and integers outside 0..10, such as "11" or
        // "-1". In either case nothing is stored and the command stays at the prompt.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg(
                "TRAYTIMEOUT: thời gian chờ tray phải là số nguyên "
                + "từ 0 đến 10.");
            return CommandResult.Continue;
        }

        // The value is stored before Finish because Finish formats the stored value, so the
        // "TRAYTIMEOUT = N." line shows exactly what was just written.
        ctx.Settings.TraytimeoutCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Cancel — applies no state; then defers to the base cancel.
    /// </summary>
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TRAYTIMEOUT: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Report current TRAYTIMEOUT setting — returns
    /// <see cref="CommandResult.Completed"/>. Does not change a valid
    /// <see cref="DraftingSettings.TraytimeoutCount"/>.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // This can overwrite an out-of-range stored count with 5 before printing, so a plain
        // report may still change settings. A valid value is left untouched.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Finalize recording: <see cref="DraftingSettings.TraytimeoutLastRun"/>
    /// = true; print “TRAYTIMEOUT = N.”; call Redraw.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // The last-run flag is set only on a successful record. Reporting, rejecting or cancelling
        // never sets it.
        ctx.Settings.TraytimeoutLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Headless entry point. Records the current
    /// <see cref="DraftingSettings.TraytimeoutCount"/> with
    /// <c>TraytimeoutLastRun = true</c>; emits the canonical
    /// “TRAYTIMEOUT = N.” message via <paramref name="ctx"/>.
    /// </summary>
    public static CommandResult RunTraytimeout(CommandContext ctx)
        => RunTraytimeout(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Same headless entry point, but receives an explicit value.
    /// Values outside 0..10 are rejected without changing state.
    /// </summary>
    public static CommandResult RunTraytimeout(int count, CommandContext ctx)
    {
        // This uses the same 0..10 check as TryParseCount, so the headless path accepts exactly
        // the values the prompt accepts.
        if (!IsValidCount(count))
        {
            ctx.Msg(
                "TRAYTIMEOUT: thời gian chờ tray phải là số nguyên "
                + "từ 0 đến 10.");
            return CommandResult.Continue;
        }

        ctx.Settings.TraytimeoutCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Idempotent defaults helper — set
    /// <see cref="DraftingSettings.TraytimeoutCount"/> to
    /// <see cref="DefaultCount"/> only when the current value is not
    /// in the 0..10 range. Valid recorded values are kept.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // This mutates settings. Once the value is in range, repeated calls change nothing.
        if (!IsValidCount(settings.TraytimeoutCount))
        {
            settings.TraytimeoutCount = DefaultCount;
        }
    }

    /// <summary>
    /// Resolves the effective count from the settings bag,
    /// falling back to <see cref="DefaultCount"/> if the stored
    /// value is outside 0..10.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.TraytimeoutCount)
            ? settings.TraytimeoutCount
            : DefaultCount;

    /// <summary>
    /// True when <paramref name="input"/> parses to an integer
    /// between <see cref="MinCount"/> (0) and <see cref="MaxCount"/> (10).
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string t = input.Trim();
        // The invariant culture is tried first so "7" or "+7" parse the same on every machine. The
        // current culture is the fallback for locale-specific sign symbols. NumberStyles.Integer
        // also allows surrounding whitespace.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>
    /// True iff the supplied integer count is a valid <c>TRAYTIMEOUT</c>
    /// (0..10).
    /// </summary>
    public static bool IsValidCount(int count) =>
        count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Canonical operator-facing status line:
    /// <c>TRAYTIMEOUT hiện tại: count=N, lastRun=…</c>.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"TRAYTIMEOUT hiện tại: " +
        $"count={ResolveCount(settings)}, " +
        $"lastRun={(settings.TraytimeoutLastRun ? "true" : "false")}";

    /// <summary>
    /// Canonical operator-facing record line:
    /// <c>TRAYTIMEOUT = N.</c>.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        $"TRAYTIMEOUT = {ResolveCount(settings)}.";
}
