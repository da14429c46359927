using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>PRESELECTIONEFFECT</c> — an AutoCAD-compatibility shell command covering
/// the highlight style applied to objects as the cursor hovers over them.
///
/// <para><b>What this switch does today.</b> Records the highlight style
/// (0=Off, 1=Dashed, 2=Thicken) in the session settings.
/// </para>
///
/// <para><b>Settings contract.</b> Stores in
/// <see cref="DraftingSettings.PreselectioneffectCount"/> with default
/// <see cref="DefaultCount"/> and valid range
/// [<see cref="MinCount"/>, <see cref="MaxCount"/>]. A stored value outside
/// the range reports the default.
/// </para>
/// </summary>
public sealed class PreselectioneffectCommand : CadCommandBase
{
    /// <summary>The highlight setting a fresh or factory-reset session starts with: 1 = dashed.</summary>
    public const int DefaultCount = 1;

    /// <summary>Smallest accepted value: 0 = off.</summary>
    public const int MinCount = 0;

    /// <summary>Largest accepted value: 2 = thicken.</summary>
    public const int MaxCount = 2;

    /// <inheritdoc/>
    public override string Name => "PRESELECTIONEFFECT";

    /// <inheritdoc/>
    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value; a bad stored value appears as 1 (dashed) without
        // being rewritten.
        int value = ResolveCount(ctx.Settings);
        Prompt = $"PRESELECTIONEFFECT (hiệu ứng tiền chọn 0–{MaxCount}: 0=Off, 1=Dashed, 2=Thicken) <{value}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <inheritdoc/>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <inheritdoc/>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text behaves like Enter.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // TryParseCount includes the 0..2 range check, so 3 is rejected and nothing is stored.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg($"PRESELECTIONEFFECT: hiệu ứng tiền chọn phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        // Only a checked value in 0..2 is stored.
        ctx.Settings.PreselectioneffectCount = count;
        return Finish(ctx);
    }

    /// <inheritdoc/>
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PRESELECTIONEFFECT: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Report-only: worked Enter, or bare <c>PRESELECTIONEFFECT</c> from the hub.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Enter rewrites an out-of-range stored value to 1 before reporting.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Finish a worked PRESELECTIONEFFECT: echo the value, mark the command
    /// as run, redraw the textbox.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Normalize before marking run and echoing, so the echo matches the stored value.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PreselectioneffectLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Hub entry: use the current session count (or the default).</summary>
    public static CommandResult RunPreselectioneffect(CommandContext ctx)
        => RunPreselectioneffect(ResolveCount(ctx.Settings), ctx);

    /// <summary>Hub entry: explicit count (still dispositioned into settings).</summary>
    public static CommandResult RunPreselectioneffect(int count, CommandContext ctx)
    {
        // Range is rechecked because hub callers pass a raw integer.
        if (!IsValidCount(count))
        {
            ctx.Msg($"PRESELECTIONEFFECT: hiệu ứng tiền chọn phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.PreselectioneffectCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Normalize a settings bag in place: an out-of-range count (a tampered
    /// document or a hand-edited settings file) is replaced by
    /// <see cref="DefaultCount"/>; any value in 0..2 is kept as it is.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PreselectioneffectCount))
            settings.PreselectioneffectCount = DefaultCount;
    }

    /// <summary>
    /// The effective count to act on: <see cref="DraftingSettings.PreselectioneffectCount"/>
    /// when it is a usable 0..2 value, else <see cref="DefaultCount"/> (the
    /// non-mutating counterpart of <see cref="EnsureDefaults"/>).
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.PreselectioneffectCount) ? settings.PreselectioneffectCount : DefaultCount;

    /// <summary>
    /// Parse a typed PRESELECTIONEFFECT value: an integer from 0 up to 2.
    /// </summary>
    public static bool TryParseCount(string? input, out int count)
    {
        // The out value is 0 (off) on failure as well, so the return value decides.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string text = input.Trim();
        // Invariant first, then the current culture as a fallback for local integer forms.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        // Integers outside 0..2 fail even though they parsed.
        return IsValidCount(count);
    }

    /// <summary>Is <paramref name="count"/> within the supported 0..2 (0=Off, 1=Dashed, 2=Thicken) range?</summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>Status line: current value plus whether the command has run.</summary>
    public static string FormatStatus(DraftingSettings settings)
    {
        string last = settings.PreselectioneffectLastRun ? "true" : "false";
        return $"PRESELECTIONEFFECT hiện tại: count={ResolveCount(settings)}, lastRun={last}";
    }

    /// <summary>
    /// Recorded for the session.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"PRESELECTIONEFFECT = {ResolveCount(settings)}.";
}
