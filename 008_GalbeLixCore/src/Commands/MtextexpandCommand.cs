/*
 * Keeps the MTEXT expand switch, 0 or 1 with default 0, in DraftingSettings.MtextexpandCount.
 * OnText sends blank input to ReportCurrent and parses the rest with TryParseCount. A valid value
 * is stored and the command ends through Finish, while a bad value prints the range and keeps the
 * prompt open. EnsureDefaults, run by Finish and ReportCurrent, writes DefaultCount over any
 * stored value outside MinCount..MaxCount. ResolveCount applies the same fallback but only when
 * reading.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// v3.47 — Bật/tắt mở rộng MTEXT:
/// `MTEXTEXPAND` (mtextexpand) — default 0. 0 tắt / 1 bật.
/// INTEGER 0..1 — `0 tắt` (giá trị mặc định).
/// </summary>
public sealed class MtextexpandCommand : CadCommandBase
{
    /// <summary>
    /// Because the default is 0, a stored 9 is read as 0 and repaired to 0, not treated as on.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "MTEXTEXPAND";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"MTEXTEXPAND (expand MTEXT {MinCount}-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Treating null as empty routes it to the report path.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        // Out-of-range numbers fail inside TryParseCount, so "2" and "x" both get the range
        // message and Continue.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg($"MTEXTEXPAND: expand MTEXT phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.MtextexpandCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MTEXTEXPAND: đã hủy.");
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
        ctx.Settings.MtextexpandLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunMtextexpand(CommandContext ctx)
    {
        // Writes back the resolved value: an invalid stored count becomes 0 here and is recorded.
        return RunMtextexpand(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunMtextexpand(int count, CommandContext ctx)
    {
        // This overload takes values from callers without any check, so the range is enforced
        // again.
        if (!IsValidCount(count))
        {
            ctx.Msg($"MTEXTEXPAND: expand MTEXT phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.MtextexpandCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.MtextexpandCount))
        {
            settings.MtextexpandCount = DefaultCount;
        }
    }

    public static int ResolveCount(Drafting.DraftingSettings settings)
    {
        return IsValidCount(settings.MtextexpandCount)
            ? settings.MtextexpandCount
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
        // The current culture is tried only after the invariant culture fails.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A value that parses but is out of range returns false, and count keeps that value.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(Drafting.DraftingSettings settings)
    {
        var current = ResolveCount(settings);
        return $"MTEXTEXPAND hiện tại: count={current}, lastRun={(settings.MtextexpandLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(Drafting.DraftingSettings settings)
    {
        var current = ResolveCount(settings);
        return $"MTEXTEXPAND = {current}.";
    }
}
