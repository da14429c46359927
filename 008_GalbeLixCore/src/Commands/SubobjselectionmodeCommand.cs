/*
 * Reads, validates and stores an integer subobject selection mode from 0 to 2 in the shared
 * drafting settings. Start shows the effective value and Enter only reports it. Typed text is
 * parsed by TryParseCount and saved through Finish, which marks the setting as run, echoes the
 * value and redraws. A stored value outside the range is never shown as is: ResolveCount reports
 * the default without writing it, while EnsureDefaults writes the default back.
 * RunSubobjselectionmode gives the same set path to callers that already hold a number.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>SUBOBJSELECTIONMODE — chế độ chọn subobject (0–2).</summary>
public sealed class SubobjselectionmodeCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "SUBOBJSELECTIONMODE";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"SUBOBJSELECTIONMODE (chế độ chọn subobject {MinCount}-{MaxCount}) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>
    /// Blank or whitespace-only text counts as Enter. An entry that does not parse, or is out of
    /// range, keeps the command running with the same prompt so the user can try again.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);
        if (!TryParseCount(t, out var count))
        {
            ctx.Msg($"{Name}: chế độ chọn subobject phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.SubobjselectionmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg($"{Name}: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Every successful set ends here. EnsureDefaults runs before the message, so the value it
    /// records matches the value stored.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.SubobjselectionmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the effective value, so an out-of-range stored value such as 5 resolves to 0 and
    /// is saved as 0 rather than rejected.
    /// </summary>
    public static CommandResult RunSubobjselectionmode(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        return RunSubobjselectionmode(count, ctx);
    }

    public static CommandResult RunSubobjselectionmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"SUBOBJSELECTIONMODE: chế độ chọn subobject phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.SubobjselectionmodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SubobjselectionmodeCount))
            settings.SubobjselectionmodeCount = DefaultCount;
    }

    /// <summary>
    /// This is the read-only counterpart of EnsureDefaults: a stored 5 yields 0 here, but the
    /// settings still hold 5.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SubobjselectionmodeCount))
            return DefaultCount;
        return settings.SubobjselectionmodeCount;
    }

    /// <summary>
    /// Invariant culture is tried first, then the current culture. A number that parses but is out
    /// of range, such as "3", returns false even though count then holds 3, so callers must rely on
    /// the return value only.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"SUBOBJSELECTIONMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.SubobjselectionmodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        return $"SUBOBJSELECTIONMODE = {count}.";
    }
}
