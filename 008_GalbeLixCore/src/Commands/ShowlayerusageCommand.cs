/*
 * Reads and writes a 0 or 1 setting for showing layer usage, kept in the drafting settings
 * together with a last-run flag. Start and the status lines use ResolveCount, so an out-of-range
 * stored value shows as DefaultCount (0, off) without being written. Typed text is parsed by
 * TryParseCount; valid values are stored and Finish sets the flag, prints and redraws. Invalid
 * text keeps the prompt open. ReportCurrent and Finish call EnsureDefaults, which writes 0 over an
 * out-of-range stored value.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>SHOWLAYERUSAGE</c> — persisted 0/1 for showing layer usage-state
/// (<see cref="DraftingSettings.ShowlayerusageCount"/>).
/// Enter with nothing pending reports the current stored value; on command cancel reports a cancellation line.
/// </summary>
public sealed class ShowlayerusageCommand : CadCommandBase
{
    /// <summary>
    /// Off is the fallback for any stored value outside MinCount to MaxCount.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "SHOWLAYERUSAGE";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"SHOWLAYERUSAGE (hiển thị dùng layer 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        // "2" or "-1" parse but fail the 0 to 1 range check; both keep the command open after the
        // message.
        if (!TryParseCount(t, out int value))
        {
            ctx.Msg("SHOWLAYERUSAGE: hiển thị dùng layer phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.ShowlayerusageCount = value;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SHOWLAYERUSAGE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Report or instruction path (no stored value change).</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Records SHOWLAYERUSAGE last-run line after a count change.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ShowlayerusageLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Re-applies the current count and records <c>SHOWLAYERUSAGE</c>.</summary>
    public static CommandResult RunShowlayerusage(CommandContext ctx)
        => RunShowlayerusage(ResolveCount(ctx.Settings), ctx);

    /// <summary>Set count 0–1 and record <c>SHOWLAYERUSAGE</c>.</summary>
    public static CommandResult RunShowlayerusage(int count, CommandContext ctx)
    {
        // Rechecked for public callers that bypass TryParseCount.
        if (!IsValidCount(count))
        {
            ctx.Msg("SHOWLAYERUSAGE: hiển thị dùng layer phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.ShowlayerusageCount = count;
        return Finish(ctx);
    }

    /// <summary>Normalizes persisted <c>ShowLayerUsage</c> (invalid → <see cref="DefaultCount"/> = off).</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Writes the fallback back into settings, whereas ResolveCount only substitutes it when
        // reading.
        if (!IsValidCount(settings.ShowlayerusageCount))
            settings.ShowlayerusageCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ShowlayerusageCount))
            return DefaultCount;
        return settings.ShowlayerusageCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string t = input.Trim();
        // Invariant culture first, then the current culture only if that fails.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        // A parsed value outside 0 to 1 returns false, but count keeps the parsed number.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Shows the resolved value, so a stored 5 is reported as 0.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"SHOWLAYERUSAGE hiện tại: count={ResolveCount(settings)}, lastRun=" +
        (settings.ShowlayerusageLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings) =>
        $"SHOWLAYERUSAGE = {ResolveCount(settings)}.";
}
