/*
 * Keeps the AUTODWFPUBLISH value in ctx.Settings.AutodwfpublishCount, where only 0 and 1 are
 * accepted and 0 is the fallback. Start prompts with the current value. OnText validates the typed
 * number and hands off to Finish, while Enter alone routes to ReportCurrent, which reports without
 * recording. Finish normalises the stored value, sets AutodwfpublishLastRun, echoes the result and
 * redraws. The static RunAutodwfpublish overloads share that validation and Finish path.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>AUTODWFPUBLISH command stub — autodwfpublish count (0–1).</summary>
public sealed class AutodwfpublishCommand : CadCommandBase
{
    /// <summary>
    /// Fallback for any stored value other than 0 or 1.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "AUTODWFPUBLISH";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"AUTODWFPUBLISH (tự động xuất DWF 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null or blank reply is treated like Enter: it reports the current value and completes.
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // Text such as "2" parses as an integer but is still refused here, and the command keeps
        // waiting.
        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("AUTODWFPUBLISH: tự động xuất DWF phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AutodwfpublishCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("AUTODWFPUBLISH: đã hủy.");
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
        ctx.Settings.AutodwfpublishLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the current value. An invalid stored 5 resolves to 0, which is written back
    /// before Finish runs.
    /// </summary>
    public static CommandResult RunAutodwfpublish(CommandContext ctx)
        => RunAutodwfpublish(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunAutodwfpublish(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("AUTODWFPUBLISH: tự động xuất DWF phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AutodwfpublishCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Writes the fallback into settings, so status and recorded messages never show an
    /// out-of-range stored value.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AutodwfpublishCount))
            settings.AutodwfpublishCount = DefaultCount;
    }

    /// <summary>
    /// Returns the stored value when it is 0 or 1, otherwise 0, without changing settings.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AutodwfpublishCount))
            return DefaultCount;
        return settings.AutodwfpublishCount;
    }

    /// <summary>
    /// Tries the invariant culture, then the current culture, then range-checks the result. On a
    /// false return the out value may still hold a parsed number, so the result must be checked.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = default;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= 0 && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"AUTODWFPUBLISH hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AutodwfpublishLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"AUTODWFPUBLISH = {ResolveCount(settings)}.";
}
