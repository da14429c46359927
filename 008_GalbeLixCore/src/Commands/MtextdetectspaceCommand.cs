/*
 * Keeps the MTEXT detect-space switch, an integer limited to MinCount..MaxCount (0 or 1), in
 * DraftingSettings.MtextdetectspaceCount. OnText trims input, sends blank input to ReportCurrent,
 * and parses anything else with TryParseCount; on success it stores the value and calls Finish.
 * Finish and ReportCurrent first run EnsureDefaults, which replaces an out-of-range stored count
 * with DefaultCount 1. ResolveCount gives the same fallback without writing it. Finish marks
 * MtextdetectspaceLastRun, prints the recorded value and requests a redraw.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// v3.46 — Bật/tắt detect space của MTEXT:
/// `MTEXTDETECTSPACE` (mtextdetectspace) — default 1. 0 tắt / 1 bật.
/// INTEGER 0..1 — `1 bật` (giá trị mặc định).
/// </summary>
public sealed class MtextdetectspaceCommand : CadCommandBase
{
    /// <summary>
    /// Returned by ResolveCount, and written by EnsureDefaults, whenever the stored count fails
    /// IsValidCount.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "MTEXTDETECTSPACE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"MTEXTDETECTSPACE (detect space MTEXT {MinCount}-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text becomes empty and then takes the same path as pressing Enter.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        // A value like "2" parses but fails the range check inside TryParseCount. It lands here
        // with the range message, and the prompt stays open.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg($"MTEXTDETECTSPACE: detect space MTEXT phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.MtextdetectspaceCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MTEXTDETECTSPACE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// `MTEXTDETECTSPACE` không tham số: báo giá trị hiện tại.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.MtextdetectspaceLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunMtextdetectspace(CommandContext ctx)
    {
        // Re-saves the effective value: a stored -1 resolves to 1 and is written back by the
        // overload below.
        return RunMtextdetectspace(ResolveCount(ctx.Settings), ctx);
    }

    /// <summary>
    /// `MTEXTDETECTSPACE [count]`: ghi detect space MTEXT 0 tắt hoặc 1 bật.
    /// </summary>
    public static CommandResult RunMtextdetectspace(int count, CommandContext ctx)
    {
        // Direct callers can pass any int, so the range is checked again here instead of relying
        // on TryParseCount.
        if (!IsValidCount(count))
        {
            ctx.Msg($"MTEXTDETECTSPACE: detect space MTEXT phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.MtextdetectspaceCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.MtextdetectspaceCount))
        {
            settings.MtextdetectspaceCount = DefaultCount;
        }
    }

    public static int ResolveCount(Drafting.DraftingSettings settings)
    {
        return IsValidCount(settings.MtextdetectspaceCount)
            ? settings.MtextdetectspaceCount
            : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var t = input.Trim();
        // Parsing falls back to the current culture only when the invariant culture fails, for
        // example with a culture-specific sign symbol.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A number that parses but is out of range, such as 7, still returns false, and count is
        // left holding 7.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(Drafting.DraftingSettings settings)
    {
        var current = ResolveCount(settings);
        return $"MTEXTDETECTSPACE hiện tại: count={current}, lastRun={(settings.MtextdetectspaceLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(Drafting.DraftingSettings settings)
    {
        var current = ResolveCount(settings);
        return $"MTEXTDETECTSPACE = {current}.";
    }
}
