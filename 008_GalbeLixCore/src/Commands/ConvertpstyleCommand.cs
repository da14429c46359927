/*
 * Keeps a plot-style conversion level from 0 to 1 in the shared drafting settings and marks that
 * the command has run. Start reads the effective value through ResolveCount to build the prompt
 * default. OnText parses typed input, stores it and hands off to Finish, while Enter or blank text
 * only reports the current state. The static Run and Finish helpers let other code set the level
 * without going through the prompt. A stored value outside the range is never shown: ResolveCount
 * substitutes DefaultCount for display, and EnsureDefaults writes that default back before
 * reporting or recording.
 */
namespace GalbeLix.Core.Commands;

using System.Globalization;
using GalbeLix.Core.Drafting;

/// <summary>CONVERTPSTYLE — đặt mức chuyển đổi plot-style sau khi chạy.</summary>
public sealed class ConvertpstyleCommand : CadCommandBase
{
    /// <summary>
    /// The valid range is MinCount to MaxCount inclusive, and IsValidCount is the only check. The
    /// error texts spell out the same 0 to 1 range, so they must change along with these bounds.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "CONVERTPSTYLE";

    public override void Start(CommandContext ctx)
    {
        var v = ResolveCount(ctx.Settings);
        Prompt = $"CONVERTPSTYLE (chuyển đổi plot style {MinCount}-{MaxCount}) <{v}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (raw.Length == 0)
        {
            return OnEnter(ctx);
        }

        // A value that parses but lies outside the range, such as "5", also fails here. Returning
        // Continue keeps the prompt open for another try and leaves the settings untouched.
        if (!TryParseCount(raw, out var n))
        {
            ctx.Msg("CONVERTPSTYLE: chuyển đổi plot style phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ConvertpstyleCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CONVERTPSTYLE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Hiển thị mức chuyển đổi plot-style.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Ghi nhận lần chạy CONVERTPSTYLE.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // EnsureDefaults runs first so the recorded message never reports an invalid count.
        // LastRun is set even when the stored count did not change.
        ctx.Settings.ConvertpstyleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Chạy CONVERTPSTYLE với mức hiện tại.</summary>
    public static CommandResult RunConvertpstyle(CommandContext ctx) =>
        RunConvertpstyle(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunConvertpstyle(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CONVERTPSTYLE: chuyển đổi plot style phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ConvertpstyleCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ConvertpstyleCount))
        {
            settings.ConvertpstyleCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ConvertpstyleCount))
        {
            return DefaultCount;
        }

        return settings.ConvertpstyleCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var t = input.Trim();
        // The invariant culture is tried first and the current culture second, so text accepted by
        // either one is taken. When the method returns false because of the range check, count
        // still holds the parsed value, for example 5.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive: 0 and 1 pass, while -1 and 2 fail.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var n = ResolveCount(settings);
        return $"CONVERTPSTYLE hiện tại: count={n}, lastRun={(settings.ConvertpstyleLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CONVERTPSTYLE = {ResolveCount(settings)}.";
}
