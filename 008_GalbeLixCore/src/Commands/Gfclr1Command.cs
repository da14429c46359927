/*
 * Keeps GFCLR1, the first gradient-fill colour index, as an integer from 0 to 255 in
 * DraftingSettings. The prompt shows the resolved value; a typed number is checked by
 * TryParseCount and stored, then Finish sets Gfclr1LastRun, messages and redraws, while Enter only
 * reports. Out-of-range stored values resolve to 5 when read and are overwritten with 5 by
 * EnsureDefaults, which both ReportCurrent and Finish call first. The static RunGfclr1 overloads
 * give callers the same checked write without a prompt.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD-compatible <c>GFCLR1</c>.
/// <para>
/// <c>Gfclr1</c> is an INTEGER system variable (0..255) holding the
/// first ACI gradient-fill color, default <c>5</c>.
/// </para>
/// <para>
/// This MVP only stores and restores the value through
/// <see cref="Drafting.DraftingSettings.Gfclr1Count"/>; no stroke or fill
/// geometry, preview, or rotation is computed.
/// </para>
/// </summary>
public sealed class Gfclr1Command : CadCommandBase
{
    /// <summary>
    /// DefaultCount replaces any stored index outside MinCount..MaxCount.
    /// </summary>
    public const int DefaultCount = 5;
    public const int MinCount = 0;
    public const int MaxCount = 255;

    public override string Name => "GFCLR1";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"GFCLR1 (màu gradient 1 ACI 0-255) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input becomes empty, and empty input falls through to OnEnter, which only reports.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);
        // For example, "256" and "abc" both fail here and keep the command waiting for input.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("GFCLR1: chỉ số màu gradient 1 phải là số nguyên từ 0 đến 255.");
            return CommandResult.Continue;
        }
        // The parsed count is already within 0..255, so it is written directly.
        ctx.Settings.Gfclr1Count = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GFCLR1: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // A bad stored index is replaced with 5 before the status message is built.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Marks that a write has happened; it is never cleared in this command.
        ctx.Settings.Gfclr1LastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-stores the resolved index, which turns an invalid stored value into 5.
    /// </summary>
    public static CommandResult RunGfclr1(CommandContext ctx)
        => RunGfclr1(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Applies a GFCLR1 write without prompting.
    /// </summary>
    public static CommandResult RunGfclr1(int count, CommandContext ctx)
    {
        // Same range message as the interactive path, and the command continues rather than
        // completing.
        if (!IsValidCount(count))
        {
            ctx.Msg("GFCLR1: chỉ số màu gradient 1 phải là số nguyên từ 0 đến 255.");
            return CommandResult.Continue;
        }
        ctx.Settings.Gfclr1Count = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Writes the default back, whereas ResolveCount only substitutes it in what it returns.
        if (!IsValidCount(settings.Gfclr1Count))
            settings.Gfclr1Count = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.Gfclr1Count))
            return DefaultCount;
        return settings.Gfclr1Count;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        string trimmed = input.Trim();
        // Integer style accepts surrounding whitespace and a leading sign; current culture is a
        // fallback used only after the invariant parse fails.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // "-1" parses successfully but is rejected here because it lies below 0.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Reports the resolved index rather than the raw field, so an invalid field shows as 5.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"GFCLR1 hiện tại: count={ResolveCount(settings)}, "
            + $"lastRun={(settings.Gfclr1LastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"GFCLR1 = {ResolveCount(settings)}.";
}
