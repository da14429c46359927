/*
 * Keeps the HPSTYLE hatch style as an integer 0–2 in DraftingSettings, labelled Normal, Outer and
 * Ignore in messages. Start shows the resolved style, OnText parses and stores a new one, and
 * RunHpstyle applies a value directly. Every successful store ends in Finish, which normalizes,
 * sets HpstyleLastRun, reports with the label and redraws. An out-of-range stored value reads as
 * Normal via ResolveCount and is written back as Normal by EnsureDefaults.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Drafting session HPSTYLE — ordinal integer hatch style (count) 0–2: 0 Normal, 1 Outer, 2 Ignore.
/// Main-thread DI safe.
/// </summary>
public sealed class HpstyleCommand : CadCommandBase
{
    /// <summary>
    /// Normal is the fallback for any stored style outside MinCount–MaxCount.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "HPSTYLE";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"HPSTYLE hatch style <{count}> (0=Normal, 1=Outer, 2=Ignore):";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // Out-of-range or non-integer input, e.g. "3", "-1" or "Outer", returns Continue and keeps
        // the old style.
        if (!TryParseCount(raw, out int count))
        {
            ctx.Msg("HPSTYLE: mức hatch style phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpstyleCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPSTYLE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Pressing Enter also repairs a bad stored style, e.g. a stored 5 is saved as 0.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.HpstyleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved style and records a run without changing a valid value.
    /// </summary>
    public static CommandResult RunHpstyle(CommandContext ctx) =>
        RunHpstyle(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunHpstyle(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("HPSTYLE: mức hatch style phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpstyleCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.HpstyleCount))
            settings.HpstyleCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.HpstyleCount))
            return DefaultCount;
        return settings.HpstyleCount;
    }

    /// <summary>
    /// Only numeric input is accepted, not the style names: "+2" gives 2 and " 1 " gives 1.
    /// </summary>
    public static bool TryParseCount(string? input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive, so 0, 1 and 2 are the only valid styles.
    /// </summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// The default arm is reached only for values outside 0–2, which print as plain digits.
    /// </summary>
    public static string FormatHpstyleLabel(int count) => count switch
    {
        0 => "0 (Normal)",
        1 => "1 (Outer)",
        2 => "2 (Ignore)",
        _ => count.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Prints the number followed by its label, e.g. "count=1 1 (Outer)".
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"HPSTYLE hiện tại: count={ResolveCount(settings)} {FormatHpstyleLabel(ResolveCount(settings))}, lastRun={(settings.HpstyleLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"HPSTYLE = {FormatHpstyleLabel(ResolveCount(settings))}.";
}
