using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Manual-driven <c>MODELTOOLTIPSIZE</c> command. PROMPT số nguyên 0-3, mặc
/// định <c>1</c>. Lưu tại
/// <see cref="DraftingSettings.ModeltooltipsizeCount"/>. Giá trị không hợp lệ →
/// <see cref="CommandResult.Continue"/>; hợp lệ →
/// <see cref="CommandResult.Completed"/>.
/// </summary>
public sealed class ModeltooltipsizeCommand : CadCommandBase
{
    /// <summary>Default <see cref="DraftingSettings.ModeltooltipsizeCount"/>.</summary>
    public const int DefaultCount = 1;

    /// <summary>
    /// Inclusive bounds used by IsValidCount; anything outside 0..3 falls back to DefaultCount when
    /// read.
    /// </summary>
    public const int MinCount = 0;
    public const int MaxCount = 3;

    public override string Name => "MODELTOOLTIPSIZE";

    public override void Start(CommandContext ctx)
    {
        // Uses the resolved value so a stored out-of-range count shows as the default in the
        // prompt, not the bad number.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"MODELTOOLTIPSIZE (co tooltip model 0-3) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>Bare <c>MODELTOOLTIPSIZE</c> Enter → current status report.</summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, so it reports the current value instead of throwing.
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return OnEnter(ctx);
        }

        // Rejection returns Continue and leaves the stored count untouched, so the user can retype
        // at the same prompt.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("MODELTOOLTIPSIZE: co tooltip model phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.ModeltooltipsizeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MODELTOOLTIPSIZE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Report of the current count.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Repairs a stored out-of-range count before reporting, so a bare Enter can rewrite the
        // setting to the default.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Mark <see cref="DraftingSettings.ModeltooltipsizeLastRun"/> true,
    /// print confirmation, Redraw.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Runs after the new count is stored; with a valid count it changes nothing, but it keeps
        // the recorded message consistent with storage.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ModeltooltipsizeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Static entry without count: re-applies the effective current
    /// count and finishes.</summary>
    public static CommandResult RunModeltooltipsize(CommandContext ctx)
        => RunModeltooltipsize(ResolveCount(ctx.Settings), ctx);

    /// <summary>Static entry with explicit count. Validates 0..3.</summary>
    public static CommandResult RunModeltooltipsize(int count, CommandContext ctx)
    {
        // Checked here as well because this entry bypasses TryParseCount; for example 4 or -1 is
        // rejected without touching settings.
        if (!IsValidCount(count))
        {
            ctx.Msg("MODELTOOLTIPSIZE: co tooltip model phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.ModeltooltipsizeCount = count;
        return Finish(ctx);
    }

    /// <summary>Resets an out-of-range count to the default.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ModeltooltipsizeCount))
        {
            settings.ModeltooltipsizeCount = DefaultCount;
        }
    }

    /// <summary>Effective Count (default when out of range).</summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ModeltooltipsizeCount))
        {
            return DefaultCount;
        }

        return settings.ModeltooltipsizeCount;
    }

    /// <summary>
    /// Parses an integer 0..3. Try invariant first then current culture.
    /// </summary>
    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        // Invariant parsing is tried first so plain digits parse the same everywhere; current
        // culture is only a fallback for culture-specific forms.
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count))
        {
            if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out count))
            {
                return false;
            }
        }

        // A parse that succeeds but lands out of range, such as "7", still returns false, although
        // count then holds 7.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        // Shows the resolved count, so an invalid stored value appears as the default here while
        // it stays stored until EnsureDefaults runs.
        return $"MODELTOOLTIPSIZE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ModeltooltipsizeLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"MODELTOOLTIPSIZE = {ResolveCount(settings)}.";
    }
}
