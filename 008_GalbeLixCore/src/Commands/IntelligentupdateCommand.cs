/*
 * Reads and sets IntelligentupdateCount, a wait in seconds kept within 0–100, with 20 used
 * whenever the stored value is out of range. Typed text goes through TryParseCount, and the static
 * RunIntelligentupdate overloads go through IsValidCount. On success both store the value and call
 * Finish, which marks IntelligentupdateLastRun, prints the recorded value and redraws.
 * ResolveCount reads without changing the settings, while EnsureDefaults writes the fallback back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>AutoCAD INTELLIGENTUPDATE — wait time (seconds) for intelligent graphic system updates (0–100).</summary>
public sealed class IntelligentupdateCommand : CadCommandBase
{
    public const int DefaultCount = 20;
    public const int MinCount = 0;
    public const int MaxCount = 100;

    public override string Name => "INTELLIGENTUPDATE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"INTELLIGENTUPDATE (thời gian chờ cập nhật thông minh 0-100) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // An empty line completes the command by reporting the current value, the same as pressing
        // Enter.
        if (t.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(t, out var count))
        {
            ctx.Msg("INTELLIGENTUPDATE: thời gian chờ cập nhật thông minh phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.IntelligentupdateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("INTELLIGENTUPDATE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>AutoCAD <c>INTELLIGENTUPDATE</c>: hiện giá trị thời gian chờ cập nhật thông minh.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        // An out-of-range stored count, for example 150, is reset to 20 before it is recorded and
        // printed.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.IntelligentupdateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>AutoCAD <c>_INTELLIGENTUPDATE</c>: apply current settings value and report it.</summary>
    public static CommandResult RunIntelligentupdate(CommandContext ctx)
    {
        // Passes the resolved value into the validating overload, so a stored 150 becomes 20, is
        // written back and is reported as recorded.
        return RunIntelligentupdate(ResolveCount(ctx.Settings), ctx);
    }

    /// <summary>AutoCAD <c>_INTELLIGENTUPDATE</c>: set count (0–100) and report it.</summary>
    public static CommandResult RunIntelligentupdate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("INTELLIGENTUPDATE: thời gian chờ cập nhật thông minh phải là số nguyên từ 0 đến 100.");
            // An out-of-range count leaves the settings untouched and returns Continue rather than
            // Cancelled.
            return CommandResult.Continue;
        }

        ctx.Settings.IntelligentupdateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.IntelligentupdateCount))
            settings.IntelligentupdateCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.IntelligentupdateCount)
            ? settings.IntelligentupdateCount
            : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // Parsing tries the invariant culture before the current one; either way the result must
        // then pass the 0–100 range check.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        // Returns false for numbers such as 101, even though count then holds the parsed value.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        // The status line shows the resolved count, not the raw setting, so an invalid stored
        // value appears as 20.
        return $"INTELLIGENTUPDATE hiện tại: count={count}, " +
               $"lastRun={(settings.IntelligentupdateLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"INTELLIGENTUPDATE = {ResolveCount(settings)}.";
    }
}
