/*
 * Keeps the NEWTABMODE value as an integer from 0 to 2 in the shared DraftingSettings. Typed text
 * is trimmed, parsed and range-checked, then written to NewtabmodeCount. Finish then sets
 * NewtabmodeLastRun, prints the recorded value and redraws. An empty Enter only reports through
 * ReportCurrent and leaves NewtabmodeLastRun as it is. A stored value outside 0..2 is never shown:
 * ResolveCount substitutes DefaultCount for display, and EnsureDefaults writes it back before any
 * report or finish.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>NEWTABMODE</c> — newtabmode. Enter rong: bao hien trang. Gia tri evrofen
/// 0-2: ghi '<see cref="DraftingSettings.NewtabmodeCount"/>' va '<see cref="DraftingSettings.NewtabmodeLastRun"/>'.
/// </summary>
public sealed class NewtabmodeCommand : CadCommandBase
{
    public override string Name => "NEWTABMODE";

    /// <summary>
    /// Applied whenever the stored count falls outside MinCount..MaxCount, so a stored 5 is
    /// displayed and later repaired as 1.
    /// </summary>
    public const int DefaultCount = 1;

    /// <summary>Gia tri newtabmode toi thieu hop le.</summary>
    public const int MinCount = 0;

    /// <summary>Gia tri newtabmode toi da hop le.</summary>
    public const int MaxCount = 2;

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        // The prompt shows the resolved value, so a stored -3 appears as <1> while the setting
        // itself is not yet changed.
        Prompt = $"NEWTABMODE (newtabmode 0-2) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);
        // Both a parse failure and an out-of-range number return Continue, which keeps the command
        // open for retyping; nothing is written to settings.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("NEWTABMODE: newtabmode phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }
        ctx.Settings.NewtabmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("NEWTABMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Bao hien trang newtabmode — khong doi '<see cref="DraftingSettings.NewtabmodeLastRun"/>'.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        // Repairs an invalid count before LastRun is set, so the settings never hold LastRun=true
        // together with an out-of-range count.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.NewtabmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Chay lai voi gia tri hien co, khong prompt.</summary>
    public static CommandResult RunNewtabmode(CommandContext ctx)
        => RunNewtabmode(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Validates again because callers may pass any int; 3 returns Continue and leaves the settings
    /// untouched.
    /// </summary>
    public static CommandResult RunNewtabmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("NEWTABMODE: newtabmode phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }
        ctx.Settings.NewtabmodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.NewtabmodeCount)) settings.NewtabmodeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.NewtabmodeCount) ? settings.NewtabmodeCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var trimmed = input.Trim();
        // Invariant culture is tried first, with the current culture as a fallback; under
        // NumberStyles.Integer, "+2" parses but "2.0" fails both.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // A well-formed but out-of-range value such as 7 still returns false, even though count is
        // left holding 7.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"NEWTABMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.NewtabmodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"NEWTABMODE = {ResolveCount(settings)}.";
}
