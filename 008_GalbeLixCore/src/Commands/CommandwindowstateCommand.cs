/*
 * Handles the COMMANDWINDOWSTATE value, an integer from 0 to 1 stored in
 * DraftingSettings.CommandwindowstateCount. The prompt shows the resolved current value. Entered
 * text is trimmed, parsed by TryParseCount and stored, and Finish then normalises the setting,
 * marks it as run, prints the recorded value and redraws. Enter or blank input only prints the
 * status. RunCommandwindowstate applies a value directly from code through the same validation and
 * Finish path.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// COMMANDWINDOWSTATE — ẩn / hiện dòng lệnh.
/// </summary>
public sealed class CommandwindowstateCommand : CadCommandBase
{
    /// <summary>
    /// Substituted or written back whenever the stored count fails IsValidCount.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "COMMANDWINDOWSTATE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"COMMANDWINDOWSTATE (commandwindowstate 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input becomes an empty string, which is routed to the status report.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("COMMANDWINDOWSTATE: commandwindowstate phải là số nguyên từ 0 đến 1.");
            // Invalid input leaves the setting untouched and keeps the prompt open for another
            // try.
            return CommandResult.Continue;
        }

        ctx.Settings.CommandwindowstateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("COMMANDWINDOWSTATE: đã hủy.");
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
        // The flag is set only on successful completion, not when the current state is just
        // reported or the command is cancelled.
        ctx.Settings.CommandwindowstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunCommandwindowstate(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        return RunCommandwindowstate(count, ctx);
    }

    public static CommandResult RunCommandwindowstate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("COMMANDWINDOWSTATE: commandwindowstate phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.CommandwindowstateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Changes the stored value only when it is out of range; for example, a stored -1 becomes
        // 1, and a stored 0 is left alone.
        if (!IsValidCount(settings.CommandwindowstateCount))
            settings.CommandwindowstateCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        // Read-only counterpart of EnsureDefaults: it returns the default without modifying
        // settings.
        if (!IsValidCount(settings.CommandwindowstateCount))
            return DefaultCount;

        return settings.CommandwindowstateCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Parsing falls back from invariant to current culture. The final range check still
        // rejects values such as 3.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        return $"COMMANDWINDOWSTATE hiện tại: count={count}, lastRun={(settings.CommandwindowstateLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        // The recorded message is built from ResolveCount, so it shows the value that Finish has
        // just stored and validated.
        return $"COMMANDWINDOWSTATE = {count} (COMMANDLINEDISPLAY dùng).";
    }
}
