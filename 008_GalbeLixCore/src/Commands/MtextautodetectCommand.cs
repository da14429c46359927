/*
 * Reads and sets the MTEXTAUTODETECT switch in DraftingSettings, an integer limited to 0..1 with
 * default 1. Start shows the resolved value as the prompt default and prints the status line.
 * Typed text is parsed and stored; Enter or blank text only reports. Each store ends in Finish,
 * which repairs an out-of-range value, sets MtextautodetectLastRun, echoes the value and redraws.
 * Invalid input returns Continue instead of Completed.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>MTEXTAUTODETECT</c> — tự động phát hiện MTEXT (0–1, mặc định 1).
/// </summary>
public sealed class MtextautodetectCommand : CadCommandBase
{
    /// <summary>
    /// The default is 1 here, so an unset or out-of-range stored value resolves to on rather than
    /// off.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "MTEXTAUTODETECT";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"MTEXTAUTODETECT (tự động phát hiện 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null becomes empty, and blank input goes to OnEnter, which reports the current state
        // without storing anything.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Out-of-range and unparsable input both return false from TryParseCount and share this
        // one message.
        if (TryParseCount(trimmed, out int count) == false)
        {
            ctx.Msg("MTEXTAUTODETECT: tự động phát hiện phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.MtextautodetectCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MTEXTAUTODETECT: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // EnsureDefaults writes 1 back when the stored value is out of range, so a plain report
        // can change settings.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is only set on the storing path, never by a report or a cancel.
        ctx.Settings.MtextautodetectLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunMtextautodetect(CommandContext ctx)
    {
        // Re-applies the resolved stored value: a stored 7 resolves to 1, which is then written
        // and recorded.
        return RunMtextautodetect(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunMtextautodetect(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("MTEXTAUTODETECT: tự động phát hiện phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.MtextautodetectCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MtextautodetectCount))
            settings.MtextautodetectCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        // Reads only: a stored -1 returns 1 but stays in settings until EnsureDefaults or a store
        // replaces it.
        if (!IsValidCount(settings.MtextautodetectCount))
            return DefaultCount;
        return settings.MtextautodetectCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // Invariant culture first, then the current culture; "3" parses but fails the range check,
        // so false is returned with count set to 3.
        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) == false
            && int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count) == false)
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        // The count shown is the resolved one, so an invalid stored value is displayed as 1
        // without being written.
        return $"MTEXTAUTODETECT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.MtextautodetectLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"MTEXTAUTODETECT = {ResolveCount(settings)}.";
    }
}
