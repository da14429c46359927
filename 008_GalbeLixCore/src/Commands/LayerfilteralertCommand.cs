/*
 * Reads and records the LAYERFILTERALERT value, an integer from 0 to 2 with a default of 2, stored
 * in DraftingSettings.LayerfilteralertCount. Start shows the resolved value in the prompt and
 * prints the status. Typed text is parsed and stored, and Enter or blank text only reports. The
 * static Run overloads apply a value without prompting. Each accepted value ends in Finish, which
 * corrects an invalid stored value, marks LayerfilteralertLastRun true, prints the recorded value
 * and redraws.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LAYERFILTERALERT — layer-filter notification. Default 2.
/// Accepts 0, 1, or 2; records into DraftingSettings.LayerfilteralertCount.
/// </summary>
public sealed class LayerfilteralertCommand : CadCommandBase
{
    public const int DefaultCount = 2;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "LAYERFILTERALERT";

    public override void Start(CommandContext ctx)
    {
        // Reading through ResolveCount never changes the setting, so a stored -1 appears as 2 here
        // but stays -1 until EnsureDefaults runs.
        int cur = ResolveCount(ctx.Settings);
        Prompt = $"LAYERFILTERALERT (cảnh báo bộ lọc layer 0-2) <{cur}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Empty text after trimming goes to the report path and returns Completed without touching
        // LayerfilteralertLastRun.
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        // On failure nothing is stored and Continue is returned, so an input like "3" or "abc"
        // leaves the old value in place.
        if (!TryParseCount(t, out var n))
        {
            ctx.Msg("LAYERFILTERALERT: cảnh báo bộ lọc layer phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.LayerfilteralertCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LAYERFILTERALERT: đã hủy.");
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
        // The flag is set on every accepted value, even when the value equals what was already
        // stored.
        ctx.Settings.LayerfilteralertLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunLayerfilteralert(CommandContext ctx)
    {
        // Records the current resolved value again, so the range check in the other overload
        // always passes from here.
        return RunLayerfilteralert(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunLayerfilteralert(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("LAYERFILTERALERT: cảnh báo bộ lọc layer phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.LayerfilteralertCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Writes the default back when the stored value is outside 0..2, so a stored 9 becomes 2.
        if (!IsValidCount(settings.LayerfilteralertCount))
            settings.LayerfilteralertCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.LayerfilteralertCount)
            ? settings.LayerfilteralertCount
            : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var s = input.Trim();
        // If the invariant parse fails, a second try uses the current culture. When both fail,
        // TryParse has left count at 0 and false is returned. A parsed 3 fails the range check and
        // also gives false.
        if (!int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"LAYERFILTERALERT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.LayerfilteralertLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"LAYERFILTERALERT = {ResolveCount(settings)}.";
}
