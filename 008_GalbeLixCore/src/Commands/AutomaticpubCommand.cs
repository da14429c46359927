/*
 * Keeps the AUTOMATICPUB value in ctx.Settings.AutomaticpubCount, limited to 0 or 1 with 0 as the
 * fallback. The interactive path is Start, then OnText with TryParseCount, then Finish. Enter or
 * blank text ends in ReportCurrent, which displays the value without recording it. Finish replaces
 * an invalid stored value, sets AutomaticpubLastRun, prints the recorded value and triggers a
 * redraw. The static RunAutomaticpub overloads apply the same rules for callers outside the
 * prompt.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>AUTOMATICPUB command stub — xuất bản tự động count (0–1).</summary>
public sealed class AutomaticpubCommand : CadCommandBase
{
    /// <summary>
    /// Value used whenever the stored value falls outside MinCount..MaxCount.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "AUTOMATICPUB";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"AUTOMATICPUB (xuất bản tự động 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input counts as empty text, and empty text is routed to OnEnter.
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // If parsing or the 0..1 range check fails, nothing is stored and the command continues.
        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("AUTOMATICPUB: xuất bản tự động phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AutomaticpubCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("AUTOMATICPUB: đã hủy.");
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
        ctx.Settings.AutomaticpubLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Rewrites and records the resolved value. For example, an invalid stored -1 becomes 0 here.
    /// </summary>
    public static CommandResult RunAutomaticpub(CommandContext ctx)
        => RunAutomaticpub(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunAutomaticpub(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("AUTOMATICPUB: xuất bản tự động phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AutomaticpubCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Mutating repair step shared by ReportCurrent and Finish, run before any message is built.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AutomaticpubCount))
            settings.AutomaticpubCount = DefaultCount;
    }

    /// <summary>
    /// Non-mutating read: any stored value other than 0 or 1 is reported as 0.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AutomaticpubCount))
            return DefaultCount;
        return settings.AutomaticpubCount;
    }

    /// <summary>
    /// Integers such as "3" parse successfully but produce false because of the final range check.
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
        => $"AUTOMATICPUB hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AutomaticpubLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"AUTOMATICPUB = {ResolveCount(settings)}.";
}
