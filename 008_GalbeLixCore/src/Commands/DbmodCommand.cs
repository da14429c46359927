/*
 * Reads, validates and stores the integer `DraftingSettings.DbmodCount`, which the prompt calls
 * bitflags, limited to 0–63. Text input is trimmed, parsed in invariant culture and then current
 * culture, and checked against the inclusive range. A valid value is written, and `Finish` marks
 * `DbmodLastRun`, reports and redraws. Blank input or Enter only reports. Values outside the range
 * resolve to `DefaultCount` 0, and `EnsureDefaults` writes 0 back during a report or finish.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>DBMOD — bitflags sửa đổi CSDL bản vẽ; AutoCAD 0–63.</summary>
public sealed class DbmodCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 63;

    public override string Name => "DBMOD";

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value, so a stored 64 is displayed as `<0>`.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"DBMOD (bitflags sửa đổi CSDL bản vẽ 0–63) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input is treated as empty, and blank input gives a plain report.
        string s = (text ?? "").Trim();
        if (string.IsNullOrEmpty(s))
            return OnEnter(ctx);
        // For example, "63" is accepted, while "64" and "-1" both parse but fail the range check.
        if (!TryParseCount(s, out int count))
        {
            ctx.Msg("DBMOD: bitflags sửa đổi CSDL bản vẽ phải là số nguyên từ 0 đến 63.");
            return CommandResult.Continue;
        }
        // The parsed count is already range-checked here, so `EnsureDefaults` in `Finish` does not
        // change it.
        ctx.Settings.DbmodCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DBMOD: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting can change settings, because an invalid stored value is reset to 0 first.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.DbmodLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Without an argument the resolved current value is re-stored and the run is recorded.
    /// </summary>
    public static CommandResult RunDbmod(CommandContext ctx)
        => RunDbmod(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDbmod(int count, CommandContext ctx)
    {
        // The static path validates on its own, because callers may pass any integer.
        if (!IsValidCount(count))
        {
            ctx.Msg("DBMOD: bitflags sửa đổi CSDL bản vẽ phải là số nguyên từ 0 đến 63.");
            return CommandResult.Continue;
        }
        ctx.Settings.DbmodCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DbmodCount))
            settings.DbmodCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DbmodCount))
            return DefaultCount;
        return settings.DbmodCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // `NumberStyles.Integer` rejects thousands separators and decimals, so "1.0" fails both
        // parses.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    /// <summary>
    /// Inclusive bounds, so 64 values (0 through 63) are accepted.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"DBMOD hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DbmodLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"DBMOD = {ResolveCount(settings)}.";
}
