using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>POPUPS</c> — the AutoCAD-compatibility shell command that records whether
/// pop-up menus are shown (twin of <see cref="PreferencesCommand"/>).
///
/// <para><b>Settings contract.</b> The setting is <c>DraftingSettings.PopupsCount</c>
/// with default <see cref="DefaultCount"/> = <b>1</b>, constrained to <b>0..1</b>
/// (in range = enter as typed; anything else is rejected with a message).
/// A stored value outside the range reports the default.
/// </para>
///
/// <para><b>How to use it</b> — <c>POPUPS</c>, then the value:
/// <list type="bullet">
/// <item><description><c>1</c> (default) — pop-up menus shown.</description></item>
/// <item><description><c>0</c> — pop-up menus hidden.</description></item>
/// </list>
/// Enter reports the current value; Esc = back out. The choice is kept in the
/// session settings.
/// </para>
/// </summary>
public sealed class PopupsCommand : CadCommandBase
{
    /// <summary>The value a fresh or factory-reset session starts with: <b>1</b> (pop-up menus shown).</summary>
    public const int DefaultCount = 1;

    /// <summary>The hide-them value: <b>0</b>.</summary>
    public const int MinCount = 0;

    /// <summary>The show-them value: <b>1</b>, the default.</summary>
    public const int MaxCount = 1;

    /// <inheritdoc/>
    public override string Name => "POPUPS";

    /// <inheritdoc/>
    public override void Start(CommandContext ctx)
    {
        // The prompt shows the effective value, so a stored out-of-range count appears as the
        // default without being written back.
        int value = ResolveCount(ctx.Settings);
        Prompt = $"POPUPS (popup menus {MinCount}-{MaxCount}) <{value}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <inheritdoc/>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <inheritdoc/>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, so it reports the current value rather than throwing.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Parse and range check happen together; 2 or -1 parse as integers but are rejected here
        // and nothing is stored.
        if (!TryParseCount(trimmed, out int count))
        {
            // Continue keeps the command open so the user can type again.
            ctx.Msg($"POPUPS: popup menus phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        // Only a value already checked to be 0..1 reaches the setting.
        ctx.Settings.PopupsCount = count;
        return Finish(ctx);
    }

    /// <inheritdoc/>
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("POPUPS: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Report-only: worked Enter, or bare <c>POPUPS</c> from the hub.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting also repairs an out-of-range stored count, so a plain Enter writes the default
        // back.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Finish a worked POPUPS: echo the value, mark the command as run,
    /// redraw the textbox.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Normalizing before the flag and the echo keeps the echoed value equal to what is stored.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PopupsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Hub entry: use the current session count (or the default).</summary>
    public static CommandResult RunPopups(CommandContext ctx)
        => RunPopups(ResolveCount(ctx.Settings), ctx);

    /// <summary>Hub entry: explicit count (still dispositioned into settings).</summary>
    public static CommandResult RunPopups(int count, CommandContext ctx)
    {
        // Hub callers skip TryParseCount, so the range is checked again here before anything is
        // written.
        if (!IsValidCount(count))
        {
            ctx.Msg($"POPUPS: popup menus phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.PopupsCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Normalize a settings bag in place: an out-of-range count (a tampered
    /// document or a hand-edited settings file) is replaced by
    /// <see cref="DefaultCount"/>, so everything downstream only ever sees
    /// 0 or 1.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PopupsCount))
            settings.PopupsCount = DefaultCount;
    }

    /// <summary>
    /// The effective count to act on: <see cref="DraftingSettings.PopupsCount"/>
    /// when it is a usable 0..1 value, else <see cref="DefaultCount"/> (the
    /// non-mutating counterpart of <see cref="EnsureDefaults"/>).
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.PopupsCount) ? settings.PopupsCount : DefaultCount;

    /// <summary>
    /// Parse a typed POPUPS value: an integer from 0 up to 1.
    /// </summary>
    public static bool TryParseCount(string? input, out int count)
    {
        // The out value is 0 on every false return, and 0 is a valid count, so callers must check
        // the result and not the out value.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string text = input.Trim();
        // Invariant culture is tried first so digits parse the same everywhere; the current
        // culture is a second chance for local number forms.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        // A well-formed integer outside 0..1 still fails, so OnText needs no separate range check.
        return IsValidCount(count);
    }

    /// <summary>Is <paramref name="count"/> within the supported 0..1 (hide..show) range?</summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>Status line: current value plus whether the command has run.</summary>
    public static string FormatStatus(DraftingSettings settings)
    {
        // Written as lowercase true/false rather than bool.ToString, which would give True/False.
        string last = settings.PopupsLastRun ? "true" : "false";
        return $"POPUPS hiện tại: count={ResolveCount(settings)}, lastRun={last}";
    }

    /// <summary>
    /// Recorded for the session.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"POPUPS = {ResolveCount(settings)}.";
}
