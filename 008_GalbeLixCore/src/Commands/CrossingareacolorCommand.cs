/*
 * Shows or sets DraftingSettings.CrossingareacolorCount as an integer color index from 1 to 255,
 * with 3 as the fallback when the stored value is outside that range. Start prompts with the
 * resolved index. Typed text goes through TryParseCount, is stored, and passes to Finish, which
 * resets a bad value, sets CrossingareacolorLastRun, reports and redraws. Enter only resets and
 * reports. ResolveCount substitutes the default without writing it, and EnsureDefaults writes it
 * back. The static RunCrossingareacolor overloads give other callers the same validate, store and
 * finish path.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Global drafting setting: crossing area highlight color index 1–255 (<c>CROSSINGAREACOLOR</c>).</summary>
public sealed class CrossingareacolorCommand : CadCommandBase
{
    /// <summary>Default crossingareacolor.</summary>
    public const int DefaultCount = 3;

    /// <summary>Minimum allowed value.</summary>
    public const int MinCount = 1;

    /// <summary>Maximum allowed value.</summary>
    public const int MaxCount = 255;

    public override string Name => "CROSSINGAREACOLOR";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"CROSSINGAREACOLOR (màu vùng crossing ACI 1-255) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // The range starts at 1, so '0' and '256' both produce the error and leave the index
        // unchanged.
        if (!TryParseCount(input, out int count))
        {
            ctx.Msg("CROSSINGAREACOLOR: chỉ số màu vùng crossing phải là số nguyên từ 1 đến 255.");
            return CommandResult.Continue;
        }

        ctx.Settings.CrossingareacolorCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CROSSINGAREACOLOR: đã hủy.");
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
        // A stored 0 or 300 is replaced by 3 before it is recorded.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.CrossingareacolorLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// A bad stored index resolves to 3, so the forwarded call always passes validation.
    /// </summary>
    public static CommandResult RunCrossingareacolor(CommandContext ctx)
        => RunCrossingareacolor(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunCrossingareacolor(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CROSSINGAREACOLOR: chỉ số màu vùng crossing phải là số nguyên từ 1 đến 255.");
            return CommandResult.Continue;
        }

        ctx.Settings.CrossingareacolorCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Overwrites an out-of-range index with 3, and leaves a valid one, such as 200, as it is.
        if (!IsValidCount(settings.CrossingareacolorCount))
            settings.CrossingareacolorCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CrossingareacolorCount))
            return DefaultCount;
        return settings.CrossingareacolorCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // Invariant culture is tried first, and the current culture only when that fails. '42'
        // returns true at once, while '0' parses but fails the 1–255 check.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive: 1 and 255 pass, while 0 and 256 fail.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        // Reports the resolved index, so a bad stored value shows as 3 even before EnsureDefaults
        // has written it back.
        return $"CROSSINGAREACOLOR hiện tại: count={count}, lastRun={(settings.CrossingareacolorLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"CROSSINGAREACOLOR = {count}.";
    }
}
