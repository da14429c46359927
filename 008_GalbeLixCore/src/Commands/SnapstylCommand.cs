/*
 * Chooses the snap grid style, stored as SnapstylCount in the shared settings. TryParseCount
 * accepts style names or integers. SetSnapstyl validates the count, writes it and calls Finish,
 * which normalizes the value via EnsureDefaults, marks SnapstylLastRun, prints the recorded line
 * and redraws. The style step of SnapCommand calls SetSnapstyl directly, so it shares this
 * validation and these messages. Enter or blank text only reports the status.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SNAPSTYL — kiểu lưới bám (<c>DraftingSettings.SnapstylCount</c>), số đếm
/// 0-1: 0 = Standard, 1 = Isometric.
/// </summary>
public sealed class SnapstylCommand : CadCommandBase
{
    /// <summary>
    /// Only 0 and 1 are valid; an out-of-range stored value resolves to DefaultCount, which is
    /// Standard.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "SNAPSTYL";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        // The displayed default is the resolved value, so a stored 4 appears as <0> while settings
        // still hold 4.
        Prompt = $"SNAPSTYL (0=Standard, 1=Isometric) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Rejects unknown names and numbers outside 0..1 and keeps the prompt open.
        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("SNAPSTYL: dùng 0 (Standard) hoặc 1 (Isometric).");
            return CommandResult.Continue;
        }

        return SetSnapstyl(count, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SNAPSTYL: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // EnsureDefaults may overwrite an invalid stored value with 0 before the report, so Enter
        // can change settings.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.SnapstylLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// A public entry point that SnapCommand also calls; the check matters there because that count
    /// does not pass through TryParseCount.
    /// </summary>
    public static CommandResult SetSnapstyl(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SNAPSTYL: dùng 0 (Standard) hoặc 1 (Isometric).");
            return CommandResult.Continue;
        }

        ctx.Settings.SnapstylCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Re-applies the resolved current style. This refreshes LastRun and the recorded message, and
    /// changes the value only if the stored one was out of range.
    /// </summary>
    public static CommandResult RunSnapstyl(CommandContext ctx)
        => RunSnapstyl(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunSnapstyl(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SNAPSTYL: dùng 0 (Standard) hoặc 1 (Isometric).");
            return CommandResult.Continue;
        }

        ctx.Settings.SnapstylCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SnapstylCount))
            settings.SnapstylCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SnapstylCount))
            return DefaultCount;
        return settings.SnapstylCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var text = input.Trim();
        // Names come first, so short forms such as "st" and "iso" match before any number parsing.
        if (TryParseStyleName(text, out count))
            return true;

        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        // A parsed integer outside 0..1, e.g. 2, gives false while count keeps the parsed 2.
        return IsValidCount(count);
    }

    public static bool TryParseStyleName(string? input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var text = input.Trim();
        // Each style has three spellings, all compared case-insensitively; "Isometric" and "I"
        // both give 1.
        if (text.Equals("S", StringComparison.OrdinalIgnoreCase)
            || text.Equals("ST", StringComparison.OrdinalIgnoreCase)
            || text.Equals("Standard", StringComparison.OrdinalIgnoreCase))
        {
            count = 0;
            return true;
        }

        if (text.Equals("I", StringComparison.OrdinalIgnoreCase)
            || text.Equals("ISO", StringComparison.OrdinalIgnoreCase)
            || text.Equals("Isometric", StringComparison.OrdinalIgnoreCase))
        {
            count = 1;
            return true;
        }

        return false;
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Out-of-range values print as the bare number; the status output passes resolved values, so
    /// there it always shows a name.
    /// </summary>
    public static string CountToLabel(int count)
        => count switch
        {
            0 => "Standard",
            1 => "Isometric",
            _ => count.ToString(CultureInfo.InvariantCulture),
        };

    public static string FormatCount(int count)
        => count switch
        {
            0 => "0 (Standard)",
            1 => "1 (Isometric)",
            _ => count.ToString(CultureInfo.InvariantCulture),
        };

    public static string FormatStatus(DraftingSettings settings)
        => $"SNAPSTYL hiện tại: count={ResolveCount(settings)} ({CountToLabel(ResolveCount(settings))}), lastRun={(settings.SnapstylLastRun ? "true" : "false")}";

    // Nêu luôn rằng SNAP dùng cài đặt này.
    public static string FormatRecorded(DraftingSettings settings)
        => $"SNAPSTYL = {FormatCount(ResolveCount(settings))} (SNAP dùng).";
}
