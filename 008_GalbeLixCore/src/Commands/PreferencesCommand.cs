using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>PREFERENCES</c> — the AutoCAD-compatibility shell command that records
/// whether the toolbar/tool palettes are shown.
///
/// <para><b>What this switch does so far.</b> It records the choice in the
/// session settings; no preferences dialog is opened.
/// </para>
///
/// <para><b>Settings contract.</b> The setting is
/// <c>DraftingSettings.PreferencesEnabled</c> with default
/// <see cref="DefaultEnabled"/> = <b>0</b>, constrained to <b>0..1</b> (in
/// range = enter as typed; anything else is rejected with a message). A stored
/// value outside the range reports the default.
/// </para>
///
/// <para><b>How to use it</b> — <c>PREFERENCES</c>, then the toolbar/palette
/// setting:
/// <list type="bullet">
/// <item><description><c>0</c> or <c>OFF</c> (default) — tool palettes off.</description></item>
/// <item><description><c>1</c> or <c>ON</c> — tool palettes on.</description></item>
/// </list>
/// Enter reports the current value; Esc = back out. The choice is kept in the
/// session settings.
/// </para>
/// </summary>
public sealed class PreferencesCommand : CadCommandBase
{
    /// <summary>The default: <b>0</b> (off).</summary>
    public const int DefaultEnabled = 0;

    /// <inheritdoc/>
    public override string Name => "PREFERENCES";

    /// <inheritdoc/>
    public override void Start(CommandContext ctx)
    {
        // Reports the resolved value; an out-of-range stored value is shown as 0 but left as it is
        // until EnsureDefaults runs.
        int value = ResolveEnabled(ctx.Settings);
        Prompt = $"PREFERENCES (0=off, 1=on, ON/OFF) <{value}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <inheritdoc/>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <inheritdoc/>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text counts as empty and falls through to the Enter report.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // TryParseInput already range-checks, so the second test only guards against a change in
        // the parser.
        if (!TryParseInput(trimmed, out int enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("PREFERENCES: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        // Only 0 or 1 reaches the setting.
        ctx.Settings.PreferencesEnabled = enabled;
        return Finish(ctx);
    }

    /// <inheritdoc/>
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PREFERENCES: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Report-only: worked Enter, or bare <c>PREFERENCES</c> from the hub.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Enter alone repairs an out-of-range stored value, writing 0 back.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Finish a worked PREFERENCES: echo the value, mark the command as run,
    /// redraw the textbox.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Normalize first so the echoed value and the stored value agree.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PreferencesLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Hub entry: use the current session value (or the default).</summary>
    public static CommandResult RunPreferences(CommandContext ctx)
        => RunPreferences(ResolveEnabled(ctx.Settings), ctx);

    /// <summary>Hub entry: explicit value (still dispositioned into settings).</summary>
    public static CommandResult RunPreferences(int enabled, CommandContext ctx)
    {
        // Hub callers bypass parsing, so the 0/1 rule is enforced again here.
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("PREFERENCES: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.PreferencesEnabled = enabled;
        return Finish(ctx);
    }

    /// <summary>
    /// Normalize a settings bag in place: an out-of-range value (a tampered
    /// document or a hand-edited settings file) is replaced by the default,
    /// so everything downstream only ever sees 0 or 1.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.PreferencesEnabled))
            settings.PreferencesEnabled = DefaultEnabled;
    }

    /// <summary>
    /// The effective value to act on: <see cref="DraftingSettings.PreferencesEnabled"/>
    /// when it is a usable 0/1 value, else <see cref="DefaultEnabled"/> (the
    /// non-mutating counterpart of <see cref="EnsureDefaults"/>).
    /// </summary>
    public static int ResolveEnabled(DraftingSettings settings)
        => IsValidEnabled(settings.PreferencesEnabled) ? settings.PreferencesEnabled : DefaultEnabled;

    /// <summary>
    /// Parse a typed PREFERENCES input: an integer <b>0</b> (off) or <b>1</b>
    /// (on), or the words <c>ON</c>/<c>OFF</c> (case-insensitive) as aliases
    /// for 1/0.
    /// </summary>
    public static bool TryParseInput(string? input, out int enabled)
    {
        // On every false return the out value is 0, which is also the off value; callers must use
        // the result.
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string text = input.Trim();
        // The exact strings "1" and "0" take the fast path; forms such as "+1" or " 01" fall
        // through to integer parsing below.
        if (text.Equals("ON", StringComparison.OrdinalIgnoreCase) || text == "1")
        {
            enabled = 1;
            return true;
        }

        if (text.Equals("OFF", StringComparison.OrdinalIgnoreCase) || text == "0")
        {
            enabled = 0;
            return true;
        }

        // Integer parsing still accepts only 0 or 1 after the range check, so "2" is rejected
        // here.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            && !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
            return false;

        return IsValidEnabled(enabled);
    }

    /// <summary>Is <paramref name="enabled"/> one of the two supported values (0 off, 1 on)?</summary>
    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>Human wording: <c>0</c> shows as <c>0 (off)</c>, <c>1</c> as <c>1 (on)</c>.</summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>Status line: current value plus whether the command has run.</summary>
    public static string FormatStatus(DraftingSettings settings)
    {
        string last = settings.PreferencesLastRun ? "true" : "false";
        int enabled = ResolveEnabled(settings);
        // Resolved values are only 0 or 1, so anything not 1 reads as off.
        string word = enabled == 1 ? "on" : "off";
        return $"PREFERENCES hiện tại: enabled={enabled} ({word}), lastRun={last}";
    }

    /// <summary>
    /// Recorded for the session; no preferences dialog is opened.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"PREFERENCES = {ResolveEnabled(settings)} (chưa mở hộp thoại preferences).";
}
