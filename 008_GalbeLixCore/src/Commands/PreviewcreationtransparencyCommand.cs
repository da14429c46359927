using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>PREVIEWCREATIONTRANSPARENCY</c> — records the transparency percentage
/// of creation previews in the session settings.
/// </summary>
public sealed class PreviewcreationtransparencyCommand : CadCommandBase
{
    /// <summary>The creation-transparency percentage a fresh or factory-reset session starts with: 50.</summary>
    public const int DefaultCount = 50;

    /// <summary>Smallest accepted percentage: <b>0</b>.</summary>
    public const int MinCount = 0;

    /// <summary>Largest accepted percentage: <b>100</b>.</summary>
    public const int MaxCount = 100;

    /// <inheritdoc/>
    public override string Name => "PREVIEWCREATIONTRANSPARENCY";

    /// <inheritdoc/>
    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value; a stored 150 appears as 50 and is not rewritten
        // here.
        int value = ResolveCount(ctx.Settings);
        Prompt = $"PREVIEWCREATIONTRANSPARENCY (previewcreationtransparency {MinCount}-{MaxCount}) <{value}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <inheritdoc/>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <inheritdoc/>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text behaves as Enter.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // The parse includes the 0..100 range check, so 101 or -5 is rejected and nothing is
        // stored.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("PREVIEWCREATIONTRANSPARENCY: previewcreationtransparency phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        // Only a checked percentage is stored.
        ctx.Settings.PreviewcreationtransparencyCount = count;
        return Finish(ctx);
    }

    /// <inheritdoc/>
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PREVIEWCREATIONTRANSPARENCY: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Report-only: worked Enter, or bare <c>PREVIEWCREATIONTRANSPARENCY</c> from the hub.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Enter writes 50 back over an out-of-range stored value before reporting.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Finish a worked PREVIEWCREATIONTRANSPARENCY: echo the value, mark the command as run, redraw the textbox.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Normalize before marking run and echoing, so the echoed value matches the stored one.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PreviewcreationtransparencyLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Hub entry: use the current session count (or the default).</summary>
    public static CommandResult RunPreviewcreationtransparency(CommandContext ctx)
        => RunPreviewcreationtransparency(ResolveCount(ctx.Settings), ctx);

    /// <summary>Hub entry: explicit count (still dispositioned into settings).</summary>
    public static CommandResult RunPreviewcreationtransparency(int count, CommandContext ctx)
    {
        // Hub callers pass a raw integer, so the range is checked again.
        if (!IsValidCount(count))
        {
            ctx.Msg("PREVIEWCREATIONTRANSPARENCY: previewcreationtransparency phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.PreviewcreationtransparencyCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Normalize a settings bag in place: an out-of-range count (a tampered
    /// document or a hand-edited settings file) is replaced by
    /// <see cref="DefaultCount"/>, so everything downstream only ever sees a
    /// usable value.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PreviewcreationtransparencyCount))
            settings.PreviewcreationtransparencyCount = DefaultCount;
    }

    /// <summary>
    /// The effective count to act on: <see cref="DraftingSettings.PreviewcreationtransparencyCount"/>
    /// when it is a usable 0..100 value, else <see cref="DefaultCount"/> (the
    /// non-mutating counterpart of <see cref="EnsureDefaults"/>).
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.PreviewcreationtransparencyCount) ? settings.PreviewcreationtransparencyCount : DefaultCount;

    /// <summary>
    /// Parse a typed PREVIEWCREATIONTRANSPARENCY count: an integer from 0
    /// up to 100, same shape as POPUPS.
    /// </summary>
    public static bool TryParseCount(string? input, out int count)
    {
        // On failure the out value is 0, which is itself a valid percentage; callers must check
        // the return value.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string text = input.Trim();
        // Invariant culture first, then the current culture as a fallback.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        // Integers outside 0..100 fail after a successful parse.
        return IsValidCount(count);
    }

    /// <summary>Is <paramref name="count"/> within the supported 0..100 range?</summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>Status line: current value plus whether the command has run.</summary>
    public static string FormatStatus(DraftingSettings settings)
    {
        string last = settings.PreviewcreationtransparencyLastRun ? "true" : "false";
        return $"PREVIEWCREATIONTRANSPARENCY hiện tại: count={ResolveCount(settings)}, lastRun={last}";
    }

    /// <summary>
    /// Recorded for the session in
    /// <see cref="DraftingSettings.PreviewcreationtransparencyCount"/>.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"PREVIEWCREATIONTRANSPARENCY = {ResolveCount(settings)} (có nơi khác đọc).";
}
