/*
 * Keeps the NFILELIST value as an integer from 0 to 10 in the shared DraftingSettings. Typed text
 * is trimmed, parsed and range-checked, then written to NfilelistCount before Finish sets
 * NfilelistLastRun, prints the recorded value and redraws. An empty Enter only reports the current
 * state. ResolveCount falls back to DefaultCount for any out-of-range stored value, and
 * EnsureDefaults persists that fallback before each report or finish, so displayed and stored
 * values agree afterwards.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>NFILELIST</c> — nfilelist. Enter rong: bao hien trang. Gia tri evrofen
/// 0-10: ghi '<see cref="DraftingSettings.NfilelistCount"/>' va '<see cref="DraftingSettings.NfilelistLastRun"/>'.
/// </summary>
public sealed class NfilelistCommand : CadCommandBase
{
    public override string Name => "NFILELIST";

    /// <summary>
    /// The default equals MaxCount, so a stored -1 or 11 resolves to 10.
    /// </summary>
    public const int DefaultCount = 10;

    /// <summary>Gia tri nfilelist toi thieu hop le.</summary>
    public const int MinCount = 0;

    /// <summary>Gia tri nfilelist toi da hop le.</summary>
    public const int MaxCount = 10;

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        // Reading through ResolveCount keeps an invalid stored count out of the prompt without
        // modifying it yet.
        Prompt = $"NFILELIST (số file gần đây 0-10) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);
        // Rejected input returns Continue, so the command stays active and the old count is kept.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("NFILELIST: số file gần đây phải là số nguyên từ 0 đến 10.");
            return CommandResult.Continue;
        }
        ctx.Settings.NfilelistCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("NFILELIST: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Bao hien trang nfilelist — khong doi '<see cref="DraftingSettings.NfilelistLastRun"/>'.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        // Runs before LastRun is set, so LastRun=true is never left beside an out-of-range count.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.NfilelistLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Chay lai voi gia tri hien co, khong prompt.</summary>
    public static CommandResult RunNfilelist(CommandContext ctx)
        => RunNfilelist(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Rechecks the range because this entry point accepts any int; 12 is refused with Continue.
    /// </summary>
    public static CommandResult RunNfilelist(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("NFILELIST: số file gần đây phải là số nguyên từ 0 đến 10.");
            return CommandResult.Continue;
        }
        ctx.Settings.NfilelistCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.NfilelistCount)) settings.NfilelistCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.NfilelistCount) ? settings.NfilelistCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var trimmed = input.Trim();
        // Invariant parsing is tried first, then the current culture; with NumberStyles.Integer,
        // "10" and "+10" pass but "10.5" fails.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // Parsing 15 succeeds but fails here, so the caller sees false while count holds 15.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"NFILELIST hiện tại: count={ResolveCount(settings)}, lastRun={(settings.NfilelistLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"NFILELIST = {ResolveCount(settings)}.";
}
