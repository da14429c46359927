/*
 * Keeps the AUTOCOMPLETEMODE code in ctx.Settings.AutocompletemodeCount, held to 0..63 with 15 as
 * the fallback. Typed text is parsed and range-checked by TryParseCount, stored, and then
 * completed by Finish. Enter alone only reports the value through ReportCurrent. Finish and
 * ReportCurrent both call EnsureDefaults first, so an out-of-range stored code is replaced by 15
 * before it is shown. The static RunAutocompletemode overloads let other code apply a value
 * without prompting.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>AUTOCOMPLETEMODE command stub — autocompletemode code (0–63).</summary>
public sealed class AutocompletemodeCommand : CadCommandBase
{
    /// <summary>
    /// Used both to repair out-of-range stored values and as the value shown in their place.
    /// </summary>
    public const int DefaultCount = 15;
    public const int MinCount = 0;
    public const int MaxCount = 63;

    public override string Name => "AUTOCOMPLETEMODE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"AUTOCOMPLETEMODE (autocompletemode 0-63) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text becomes empty, and empty input is handled exactly like pressing Enter.
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // On failure nothing is stored, and the prompt stays active for another attempt.
        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("AUTOCOMPLETEMODE: autocompletemode phải là số nguyên từ 0 đến 63.");
            return CommandResult.Continue;
        }

        ctx.Settings.AutocompletemodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("AUTOCOMPLETEMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.AutocompletemodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// A stored 100 resolves to 15, so this overload writes 15 and records it.
    /// </summary>
    public static CommandResult RunAutocompletemode(CommandContext ctx)
        => RunAutocompletemode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunAutocompletemode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("AUTOCOMPLETEMODE: autocompletemode phải là số nguyên từ 0 đến 63.");
            return CommandResult.Continue;
        }

        ctx.Settings.AutocompletemodeCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Persists the fallback, whereas ResolveCount only substitutes it when reading.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AutocompletemodeCount))
            settings.AutocompletemodeCount = DefaultCount;
    }

    /// <summary>
    /// Values such as -1 or 64 read as 15 without modifying settings.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AutocompletemodeCount))
            return DefaultCount;
        return settings.AutocompletemodeCount;
    }

    /// <summary>
    /// Parses with the invariant culture, then the current culture. Text like "70" parses but
    /// returns false because it lies outside 0..63.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = default;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= 0 && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"AUTOCOMPLETEMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AutocompletemodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"AUTOCOMPLETEMODE = {ResolveCount(settings)}.";
}
