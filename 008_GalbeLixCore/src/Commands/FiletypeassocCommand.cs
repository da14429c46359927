/*
 * Views or changes DraftingSettings.FiletypeassocCount, an on/off integer limited to 0 and 1 with
 * 1 as the fallback. OnText parses the trimmed entry, stores a valid value and calls Finish; a
 * blank entry reports through ReportCurrent instead. Finish repairs the setting, sets
 * FiletypeassocLastRun, prints the recorded value and redraws. The static RunFiletypeassoc
 * overloads share the same range check and Finish step.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FILETYPEASSOC: bật/tắt liên kết kiểu tệp (0=off, 1=on).
/// </summary>
public sealed class FiletypeassocCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "FILETYPEASSOC";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        // The prompt is fixed at Start and reflects the value resolved then, not later changes.
        Prompt = $"FILETYPEASSOC (file type association 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var value = (text ?? "").Trim();
        if (string.IsNullOrEmpty(value))
            return OnEnter(ctx);
        // Any non-integer, any overflow and any integer other than 0 or 1 lands here, and
        // FiletypeassocCount is not touched.
        if (!TryParseCount(value, out var count))
        {
            ctx.Msg("FILETYPEASSOC: file type association phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.FiletypeassocCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("FILETYPEASSOC: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// The order is repair, set FiletypeassocLastRun, print the recorded value, then Redraw, so the
    /// message matches what is stored.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.FiletypeassocLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunFiletypeassoc(CommandContext ctx) =>
        RunFiletypeassoc(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunFiletypeassoc(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("FILETYPEASSOC: file type association phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.FiletypeassocCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// A second call finds the value in range and does nothing; for a stored 9 the first call
    /// writes 1.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.FiletypeassocCount))
            settings.FiletypeassocCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.FiletypeassocCount) ? settings.FiletypeassocCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var value = input.Trim();
        // Because of the &&, current culture is tried only when the invariant parse fails.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) =>
        count >= MinCount && count <= MaxCount;

    /// <summary>
    /// lastRun is printed as lowercase true/false instead of bool.ToString(), which would give
    /// True/False.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"FILETYPEASSOC hiện tại: count={ResolveCount(settings)}, lastRun={(settings.FiletypeassocLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"FILETYPEASSOC = {ResolveCount(settings)}.";
}
