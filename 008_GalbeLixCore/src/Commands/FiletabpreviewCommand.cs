/*
 * Views or changes DraftingSettings.FiletabpreviewCount, an on/off value held as 0 or 1 with 1 as
 * the fallback. Input accepts ON or OFF in any case as well as 0 or 1, and both spellings map to
 * the same integer. OnText passes the parsed value to SetFiletabpreview, which checks the range
 * again before storing and calling Finish. Finish repairs the stored value, marks
 * FiletabpreviewLastRun, prints a labelled result and redraws. Status and result text pair the
 * number with an off/on label through CountToLabel and FormatCount.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FILETABPREVIEW: bật/tắt xem trước tab tệp (0=off, 1=on).
/// </summary>
public sealed class FiletabpreviewCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "FILETABPREVIEW";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"FILETABPREVIEW (xem trước tab tệp 0=off, 1=on) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var value = (text ?? "").Trim();
        if (string.IsNullOrEmpty(value))
            return OnEnter(ctx);
        if (!TryParseCount(value, out var count))
        {
            ctx.Msg("FILETABPREVIEW: dùng 0 (off) hoặc 1 (on).");
            return CommandResult.Continue;
        }
        // TryParseCount has already checked the range; SetFiletabpreview checks again so that it
        // can also be called directly with any integer.
        return SetFiletabpreview(count, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("FILETABPREVIEW: đã hủy.");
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
        ctx.Settings.FiletabpreviewLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Same steps as RunFiletabpreview(int, ctx): out-of-range input is rejected with Continue and
    /// the setting is left untouched.
    /// </summary>
    public static CommandResult SetFiletabpreview(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("FILETABPREVIEW: dùng 0 (off) hoặc 1 (on).");
            return CommandResult.Continue;
        }
        ctx.Settings.FiletabpreviewCount = count;
        return Finish(ctx);
    }

    public static CommandResult RunFiletabpreview(CommandContext ctx) =>
        RunFiletabpreview(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunFiletabpreview(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("FILETABPREVIEW: dùng 0 (off) hoặc 1 (on).");
            return CommandResult.Continue;
        }
        ctx.Settings.FiletabpreviewCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.FiletabpreviewCount))
            settings.FiletabpreviewCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.FiletabpreviewCount) ? settings.FiletabpreviewCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var value = input.Trim();
        // Word forms are tried before numbers, so "on", "On" and "ON" all give 1 without reaching
        // int.TryParse.
        if (TryParseSwitchName(value, out count))
            return true;

        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        return IsValidCount(count);
    }

    public static bool TryParseSwitchName(string input, out int count)
    {
        // On failure count stays 1, but TryParseCount then overwrites it with its own numeric
        // attempt, so this default does not leak out.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var value = input.Trim();
        if (value.Equals("OFF", StringComparison.OrdinalIgnoreCase))
        {
            count = 0;
            return true;
        }
        if (value.Equals("ON", StringComparison.OrdinalIgnoreCase))
        {
            count = 1;
            return true;
        }
        return false;
    }

    public static bool IsValidCount(int count) =>
        count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Values other than 0 and 1 print as plain numbers; FormatStatus only passes resolved values,
    /// so the status line always gets a word label.
    /// </summary>
    public static string CountToLabel(int count) => count switch
    {
        0 => "off",
        1 => "on",
        _ => count.ToString(CultureInfo.InvariantCulture)
    };

    public static string FormatCount(int count) => count switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => count.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// ResolveCount is evaluated twice; both calls read the same setting, giving for example
    /// count=0 (off).
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"FILETABPREVIEW hiện tại: count={ResolveCount(settings)} ({CountToLabel(ResolveCount(settings))}), lastRun={(settings.FiletabpreviewLastRun ? "true" : "false")}";

    /// <summary>
    /// For a stored 1 this yields "FILETABPREVIEW = 1 (on).".
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        $"FILETABPREVIEW = {FormatCount(ResolveCount(settings))}.";
}
