/*
 * Keeps the INPUTHISTORYMODE integer in DraftingSettings within 0 to 15, with 15 as the fallback,
 * so the default is also the upper bound. Start prompts with the resolved value. OnText parses and
 * stores a new value, OnEnter reports it, and the static RunInputhistorymode overloads set it
 * without prompting. Every successful set reaches Finish, which calls EnsureDefaults, sets
 * InputhistorymodeLastRun, prints the recorded value and redraws. A rejected value returns
 * Continue and writes nothing.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>Thiết lập INPUTHISTORYMODE (0-15). Start/Finish/Cancel pattern.</summary>
public sealed class InputhistorymodeCommand : CadCommandBase
{
    public const int DefaultCount = 15;
    public const int MinCount = 0;
    public const int MaxCount = 15;

    public override string Name => "INPUTHISTORYMODE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"INPUTHISTORYMODE (chế độ lịch sử nhập 0-15) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>
    /// Null and whitespace-only text count as a plain Enter, so they report rather than fail.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var normalized = (text ?? "").Trim();
        if (string.IsNullOrEmpty(normalized))
            return OnEnter(ctx);

        if (!TryParseCount(normalized, out var count))
        {
            ctx.Msg("INPUTHISTORYMODE: chế độ lịch sử nhập phải là số nguyên từ 0 đến 15.");
            return CommandResult.Continue;
        }

        // TryParseCount has already enforced 0 to 15 here, so the EnsureDefaults call inside
        // Finish never alters this value.
        ctx.Settings.InputhistorymodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("INPUTHISTORYMODE: đã hủy.");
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
        ctx.Settings.InputhistorymodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// ResolveCount only ever returns a valid number, so this overload always reaches Finish and
    /// never the error branch.
    /// </summary>
    public static CommandResult RunInputhistorymode(CommandContext ctx)
        => RunInputhistorymode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunInputhistorymode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("INPUTHISTORYMODE: chế độ lịch sử nhập phải là số nguyên từ 0 đến 15.");
            return CommandResult.Continue;
        }

        ctx.Settings.InputhistorymodeCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Writes the default back only when the stored value is outside 0 to 15; for example, 16 or -1
    /// becomes 15.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.InputhistorymodeCount))
            settings.InputhistorymodeCount = DefaultCount;
    }

    /// <summary>
    /// Read-only counterpart of EnsureDefaults, used by prompts and messages so that displaying a
    /// value never changes settings.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.InputhistorymodeCount))
            return DefaultCount;
        return settings.InputhistorymodeCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        // Preset so callers see 0 when input is blank. int.TryParse also yields 0 when both
        // culture attempts fail.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var normalized = input.Trim();
        if (!int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(normalized, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"INPUTHISTORYMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.InputhistorymodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"INPUTHISTORYMODE = {ResolveCount(settings)}.";
}
