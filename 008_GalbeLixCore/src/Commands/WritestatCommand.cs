/*
 * Reads and records an integer write status in the shared DraftingSettings, where only 0 and 1 are
 * valid. Start shows the current value, typed text is parsed by TryParseCount and stored, and
 * Finish then sets WritestatLastRun, prints the recorded value and asks for a redraw; Enter only
 * reports. RunWritestat lets other callers take the same path without the prompt, and it also ends
 * in Finish. A stored value outside 0..1 is read as DefaultCount by ResolveCount, and
 * EnsureDefaults writes that default back.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>WRITESTAT / WRITESTATUS — tách options.writestat bằng dòng lệnh.</summary>
public sealed class WritestatCommand : CadCommandBase
{
    public override string Name => "WRITESTAT";

    /// <summary>
    /// IsValidCount treats MinCount and MaxCount as inclusive bounds, so 0 and 1 are accepted and
    /// -1 or 2 are rejected.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value, so a stored 5 appears as 1 while the settings stay
        // unchanged until EnsureDefaults runs.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"WRITESTAT (trạng thái ghi dwg 0=thất bại 1=thành công) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Null, empty or whitespace-only input acts like Enter: it reports and completes without
        // changing anything.
        if (trimmed.Length == 0) return OnEnter(ctx);

        // Returning Continue keeps the prompt open, so the user can retry after a bad value.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("WRITESTAT: trạng thái ghi dwg phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.WritestatCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("WRITESTAT: đã hủy.");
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
        // In this class WritestatLastRun is set only here, so lastRun=true in the status means a
        // value was recorded through Finish.
        ctx.Settings.WritestatLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-records the resolved value, so a stored out-of-range value such as 5 is saved back as 1.
    /// </summary>
    public static CommandResult RunWritestat(CommandContext ctx)
        => RunWritestat(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunWritestat(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("WRITESTAT: trạng thái ghi dwg phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.WritestatCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.WritestatCount))
            settings.WritestatCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.WritestatCount))
            return DefaultCount;
        return settings.WritestatCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var raw = input.Trim();
        // Invariant culture is tried first, then the current culture; " 1 " parses to 1 and
        // passes, while "2" parses but then fails the range check.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        var last = settings.WritestatLastRun ? "true" : "false";
        return $"WRITESTAT hiện tại: count={count}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        return $"WRITESTAT = {count}.";
    }
}
