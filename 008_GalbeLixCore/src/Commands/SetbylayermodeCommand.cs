/*
 * Stores an integer from 0 to 255 in DraftingSettings.SetbylayermodeCount and sets
 * SetbylayermodeLastRun. Text input is parsed by TryParseCount and then committed by Finish; an
 * empty line or Enter only prints the status. When the stored value is out of range, ResolveCount
 * returns DefaultCount without writing it, and EnsureDefaults writes DefaultCount back.
 * RunSetbylayermode commits a value without prompting.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SETBYLAYERMODE — lưu tham số chế độ setbylayer (0–255) trong cài đặt bản vẽ.
/// </summary>
public sealed class SetbylayermodeCommand : CadCommandBase
{
    /// <summary>
    /// Used whenever the stored value is outside 0–255, so a stored -1 is read and rewritten as
    /// 127.
    /// </summary>
    public const int DefaultCount = 127;
    public const int MinCount = 0;
    public const int MaxCount = 255;

    public override string Name => "SETBYLAYERMODE";

    public override void Start(CommandContext ctx)
    {
        // The prompt default is the resolved value, so an invalid setting shows as 127 here before
        // anything is written.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"SETBYLAYERMODE (chế độ setbylayer 0-255) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out int count))
        {
            ctx.Msg("SETBYLAYERMODE: chế độ setbylayer phải là số nguyên từ 0 đến 255.");
            // A rejected entry leaves settings alone and keeps the prompt open.
            return CommandResult.Continue;
        }

        ctx.Settings.SetbylayermodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SETBYLAYERMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Even a plain report repairs an invalid stored value by writing DefaultCount.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Every successful commit sets LastRun, whichever entry point led here.
        ctx.Settings.SetbylayermodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunSetbylayermode(CommandContext ctx)
        => RunSetbylayermode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunSetbylayermode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SETBYLAYERMODE: chế độ setbylayer phải là số nguyên từ 0 đến 255.");
            return CommandResult.Continue;
        }

        ctx.Settings.SetbylayermodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SetbylayermodeCount))
            settings.SetbylayermodeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SetbylayermodeCount))
            return DefaultCount;
        return settings.SetbylayermodeCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // Parsing tries the invariant culture first and then the current culture.
        // NumberStyles.Integer accepts surrounding whitespace and a leading sign, so " 42 " gives
        // 42.
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count))
        {
            if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.CurrentCulture, out count))
            {
                return false;
            }
        }

        // A parsed value out of range, such as 300, returns false while count still holds 300.
        return IsValidCount(count);
    }

    /// <summary>
    /// The range is inclusive at both ends, so 0 and 255 pass and 256 fails.
    /// </summary>
    public static bool IsValidCount(int count) => count >= 0 && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        // Shows the resolved value, not the raw stored one, so an invalid setting is reported as
        // 127.
        return $"SETBYLAYERMODE hiện tại: count={count}, lastRun={(settings.SetbylayermodeLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"SETBYLAYERMODE = {count}.";
    }
}
