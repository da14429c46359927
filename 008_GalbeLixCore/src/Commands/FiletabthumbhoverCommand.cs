/*
 * Shows or sets DraftingSettings.FiletabthumbhoverCount, an on/off integer restricted to 0 and 1
 * with 1 as the fallback. Typed text is trimmed and parsed by OnText, stored when valid, then
 * passed to Finish, which repairs the value, sets FiletabthumbhoverLastRun, prints the result and
 * redraws. Empty input only reports the current status. The static RunFiletabthumbhover overloads
 * repeat the same validation and Finish step.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FILETABTHUMBHOVER: bật/tắt thumbnail khi rê chuột trên tab tệp (0=off, 1=on).
/// </summary>
public sealed class FiletabthumbhoverCommand : CadCommandBase
{
    /// <summary>
    /// Out-of-range values fall back to 1, so hover thumbnails count as on until 0 is set.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "FILETABTHUMBHOVER";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"FILETABTHUMBHOVER (thumbnail hover tab tệp 0–1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null and whitespace-only input both end in ReportCurrent, which prints the status and
        // returns Completed without setting FiletabthumbhoverLastRun.
        var value = (text ?? "").Trim();
        if (string.IsNullOrEmpty(value))
            return OnEnter(ctx);
        if (!TryParseCount(value, out var count))
        {
            ctx.Msg("FILETABTHUMBHOVER: thumbnail hover tab tệp phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.FiletabthumbhoverCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("FILETABTHUMBHOVER: đã hủy.");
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
        // Within this class only Finish sets this flag, so the status line shows lastRun=true once
        // a value has been applied here or through RunFiletabthumbhover.
        ctx.Settings.FiletabthumbhoverLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunFiletabthumbhover(CommandContext ctx) =>
        RunFiletabthumbhover(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Rejects anything but 0 or 1 with the same message as OnText; for example 2 returns Continue
    /// and the setting keeps its old value.
    /// </summary>
    public static CommandResult RunFiletabthumbhover(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("FILETABTHUMBHOVER: thumbnail hover tab tệp phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.FiletabthumbhoverCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.FiletabthumbhoverCount))
            settings.FiletabthumbhoverCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.FiletabthumbhoverCount) ? settings.FiletabthumbhoverCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var value = input.Trim();
        // Example: " 1 " passes after Trim, while "1.0" fails both integer parses and returns
        // false.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) =>
        count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"FILETABTHUMBHOVER hiện tại: count={ResolveCount(settings)}, lastRun={(settings.FiletabthumbhoverLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"FILETABTHUMBHOVER = {ResolveCount(settings)}.";
}
