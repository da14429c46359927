/*
 * Stores LAYOUTCREATEVIEWPORT, an integer from 0 to 1 that defaults to 1, in DraftingSettings and
 * marks the command as run. TryParseCount parses and range-checks typed text. A valid value is
 * written, and then Finish normalizes it, sets LayoutcreateviewportLastRun and reports; Enter or
 * blank text only reports. ResolveCount substitutes the default for any out-of-range stored value,
 * and EnsureDefaults writes that default back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LAYOUTCREATEVIEWPORT — nhập một số nguyên từ 0–1 để ghi lại giá trị "LAYOUTCREATEVIEWPORT" mới.
/// </summary>
public sealed class LayoutcreateviewportCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "LAYOUTCREATEVIEWPORT";

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value, so a stored 5 appears as <1>, although Start does
        // not rewrite it.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"LAYOUTCREATEVIEWPORT (tạo viewport layout 0–1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty and falls through to the same report as Enter.
        string line = (text ?? "").Trim();
        if (string.IsNullOrEmpty(line))
        {
            return OnEnter(ctx);
        }

        // Bad or out-of-range input returns Continue, keeping the prompt open for another try.
        if (!TryParseCount(line, out int count))
        {
            ctx.Msg("LAYOUTCREATEVIEWPORT: tạo viewport layout phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.LayoutcreateviewportCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LAYOUTCREATEVIEWPORT: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Enter can still change settings: an out-of-range stored value is replaced by the default
        // before the status is shown.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.LayoutcreateviewportLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value, so this both normalizes the stored count and sets LastRun.
    /// </summary>
    public static CommandResult RunLayoutcreateviewport(CommandContext ctx)
    {
        return RunLayoutcreateviewport(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunLayoutcreateviewport(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("LAYOUTCREATEVIEWPORT: tạo viewport layout phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.LayoutcreateviewportCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LayoutcreateviewportCount))
        {
            settings.LayoutcreateviewportCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LayoutcreateviewportCount))
        {
            return DefaultCount;
        }

        return settings.LayoutcreateviewportCount;
    }

    /// <summary>
    /// Tries the invariant culture first and the current culture only if that fails, then applies
    /// the range check. Example: " 1 " gives true and 1; "2" parses but returns false with count
    /// left at 2; "x" returns false with count 0.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string trimmed = input.Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// lastRun is printed as stored, while count goes through ResolveCount.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
    {
        return $"LAYOUTCREATEVIEWPORT hiện tại: count={ResolveCount(settings)}, " +
               $"lastRun={(settings.LayoutcreateviewportLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"LAYOUTCREATEVIEWPORT = {ResolveCount(settings)}.";
    }
}
