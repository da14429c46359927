/*
 * Keeps the multiline-text toolbar mode, 0 to 2 with default 2, in
 * DraftingSettings.MtexttoolbarCount. Typed input is trimmed. A blank entry only prints the status
 * through ReportCurrent, and anything else must pass TryParseCount before it is saved and Finish
 * runs. Finish repairs an invalid stored value with EnsureDefaults, sets MtexttoolbarLastRun,
 * prints the value and requests a redraw. ResolveCount supplies the same default for the prompt
 * and messages without writing to settings.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// v3.56 — Chế độ thanh công cụ chữ nhiều dòng:
/// `MTEXTTOOLBAR` (mtexttoolbar) — default 2. INTEGER 0..2 — `2 mặc định`.
/// </summary>
public sealed class MtexttoolbarCommand : CadCommandBase
{
    /// <summary>
    /// Read fallback, and repair value, for any stored count that fails IsValidCount.
    /// </summary>
    public const int DefaultCount = 2;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "MTEXTTOOLBAR";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"MTEXTTOOLBAR (thanh công cụ chữ nhiều dòng {MinCount}-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null entry becomes empty and is handled like Enter.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        // Unparsable text and out-of-range numbers such as "5" both end here with Continue, so the
        // prompt stays active.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg($"MTEXTTOOLBAR: thanh công cụ chữ nhiều dòng phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.MtexttoolbarCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MTEXTTOOLBAR: đã hủy.");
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
        ctx.Settings.MtexttoolbarLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunMtexttoolbar(CommandContext ctx)
    {
        // Saves the effective value again: a stored -3 resolves to 2 and is written.
        return RunMtexttoolbar(ResolveCount(ctx.Settings), ctx);
    }

    /// <summary>
    /// `MTEXTTOOLBAR [count]`: ghi mode thanh công cụ MTEXT từ 0 đến 2.
    /// </summary>
    public static CommandResult RunMtexttoolbar(int count, CommandContext ctx)
    {
        // The range is rechecked because this overload accepts values that never went through
        // TryParseCount.
        if (!IsValidCount(count))
        {
            ctx.Msg($"MTEXTTOOLBAR: thanh công cụ chữ nhiều dòng phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.MtexttoolbarCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.MtexttoolbarCount))
        {
            settings.MtexttoolbarCount = DefaultCount;
        }
    }

    public static int ResolveCount(Drafting.DraftingSettings settings)
    {
        return IsValidCount(settings.MtexttoolbarCount)
            ? settings.MtexttoolbarCount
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
        // The current culture is used only if the invariant parse fails.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A parsed 3 returns false, and count still holds 3.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(Drafting.DraftingSettings settings)
    {
        var current = ResolveCount(settings);
        return $"MTEXTTOOLBAR hiện tại: count={current}, lastRun={(settings.MtexttoolbarLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(Drafting.DraftingSettings settings)
    {
        var current = ResolveCount(settings);
        return $"MTEXTTOOLBAR = {current}.";
    }
}
