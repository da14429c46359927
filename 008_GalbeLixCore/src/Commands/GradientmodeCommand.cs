/*
 * Keeps the GRADIENTMODE value, an integer from 0 to 2, and a last-run flag in DraftingSettings.
 * Typed text, or the count passed to RunGradientmode, is checked by IsValidCount before it is
 * stored. Finish then repairs any out-of-range value, sets GradientmodeLastRun and redraws. Enter
 * or empty text only reports the current state. Reads go through ResolveCount, which shows 0 for a
 * stored value outside the range without changing it.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// GRADIENTMODE — tuyến gọn cho bộ nhớ mẫu lần chạy GRADIENTMODE cuối.
/// Giá trị hợp lệ 0–2.
/// </summary>
public sealed class GradientmodeCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "GRADIENTMODE";

    public override void Start(CommandContext ctx)
    {
        int value = ResolveCount(ctx.Settings);
        Prompt = "GRADIENTMODE (che do gradient 0-2) <" + value + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input is treated as empty, which ends the command with a status report.
        string s = (text ?? "").Trim();
        if (string.IsNullOrEmpty(s))
        {
            return OnEnter(ctx);
        }

        // Invalid input returns Continue, so the prompt stays open for another try and the setting
        // is untouched.
        if (!TryParseCount(s, out int value))
        {
            ctx.Msg("GRADIENTMODE: che do gradient phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        // The parsed value is already in range, so Finish only marks the run, reports and redraws.
        ctx.Settings.GradientmodeCount = value;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GRADIENTMODE: đã hủy.");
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
        ctx.Settings.GradientmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Entry point bus/menu: thực hiện ngay GRADIENTMODE với giá trị hiện tại.</summary>
    public static CommandResult RunGradientmode(CommandContext ctx) =>
        RunGradientmode(ResolveCount(ctx.Settings), ctx);

    /// <summary>Entry point bus/menu hỗ trợ override count từ payload command-bus.</summary>
    public static CommandResult RunGradientmode(int count, CommandContext ctx)
    {
        // An out-of-range count writes nothing and returns Continue rather than Cancelled or
        // Completed.
        if (!IsValidCount(count))
        {
            ctx.Msg("GRADIENTMODE: che do gradient phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.GradientmodeCount = count;
        return Finish(ctx);
    }

    /// <summary>Đưa giá trị ngoài 0–2 về mặc định 0.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Unlike ResolveCount, this writes the default back to settings: a stored 7 becomes 0.
        if (!IsValidCount(settings.GradientmodeCount))
        {
            settings.GradientmodeCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GradientmodeCount))
        {
            return DefaultCount;
        }

        return settings.GradientmodeCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string s = input.Trim();
        // The invariant culture is tried first, then the current culture; NumberStyles.Integer
        // allows a leading sign, so "+2" gives 2. A parsed value outside the range, such as 5,
        // still returns false.
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>
    /// The range is inclusive: 0, 1 and 2 are valid; -1 and 3 are not.
    /// </summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        // Shows the resolved value, so a stored out-of-range count appears as 0.
        return $"GRADIENTMODE hiện tại: count={count}, lastRun={(settings.GradientmodeLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"GRADIENTMODE = {count}.";
    }
}
