/*
 * Reads, validates and stores the integer `DraftingSettings.DblclkeditCount` in the range 0–1,
 * where the prompt labels 0 as off and 1 as on. `DefaultCount` is 1, so an invalid stored value
 * resolves and is repaired to 1. Typed text is trimmed, parsed in invariant then current culture,
 * and range-checked. A valid value is stored, and `Finish` sets `DblclkeditLastRun`, messages and
 * redraws. Blank input or Enter only reports and completes, and bad input keeps the command open.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>DBLCLKEDIT — bật/tắt chỉnh sửa nhấp đúp trong vùng vẽ; AutoCAD 0–1.</summary>
public sealed class DblclkeditCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "DBLCLKEDIT";

    public override void Start(CommandContext ctx)
    {
        // An invalid stored value appears as `<1>` in the prompt, but nothing is written at this
        // point.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"DBLCLKEDIT (chỉnh sửa nhấp đúp 0=tắt 1=bật) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null becomes empty, and whitespace-only input is handled the same as pressing Enter.
        string s = (text ?? "").Trim();
        if (string.IsNullOrEmpty(s))
            return OnEnter(ctx);
        if (!TryParseCount(s, out int count))
        {
            ctx.Msg("DBLCLKEDIT: chỉnh sửa nhấp đúp phải là số nguyên từ 0 đến 1.");
            // The command stays active after a bad entry, so the user can retype without
            // restarting.
            return CommandResult.Continue;
        }
        ctx.Settings.DblclkeditCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DBLCLKEDIT: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Any invalid stored count is written back as 1 before the status message is built.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // `Finish` assumes the caller has already stored a valid count. `EnsureDefaults` only
        // guards against a bad value left by other code.
        ctx.Settings.DblclkeditLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value, e.g. a stored 3 becomes 1 and `LastRun` is set.
    /// </summary>
    public static CommandResult RunDblclkedit(CommandContext ctx)
        => RunDblclkedit(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDblclkedit(int count, CommandContext ctx)
    {
        // This check protects direct callers of the static overload, whose input has not gone
        // through `TryParseCount`.
        if (!IsValidCount(count))
        {
            ctx.Msg("DBLCLKEDIT: chỉnh sửa nhấp đúp phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.DblclkeditCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DblclkeditCount))
            settings.DblclkeditCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DblclkeditCount))
            return DefaultCount;
        return settings.DblclkeditCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // The current-culture parse runs only when the invariant parse fails.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        // On failure `count` can still hold the parsed number, so callers should rely only on the
        // return value.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"DBLCLKEDIT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DblclkeditLastRun ? "true" : "false")}";

    /// <summary>
    /// The recorded message uses the resolved count, which is never out of range.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"DBLCLKEDIT = {ResolveCount(settings)} (vùng vẽ dùng).";
}
