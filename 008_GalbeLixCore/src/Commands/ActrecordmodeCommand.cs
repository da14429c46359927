/*
 * Lets the user view or set the Action Recorder mode, an integer from 0 to 2 stored in
 * DraftingSettings.ActrecordmodeCount. Start shows the resolved value in the prompt. Each reply
 * then goes through OnText: empty input only reports, and a number is parsed and range-checked. A
 * valid number is stored and handed to Finish, which sets LastRun, prints the new value and
 * redraws. A stored value outside 0-2 is read as 0 by ResolveCount and written back as 0 by
 * EnsureDefaults.
 */
using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>Phong cách AutoCAD <c>ACTRECORDMODE</c>: chọn Action Recorder mode (0-2) ghi lại vào <see cref="DraftingSettings.ActrecordmodeCount"/>.</summary>
public sealed class ActrecordmodeCommand : CadCommandBase
{
    public override string Name => "ACTRECORDMODE";

    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        // The bracketed value is the resolved one, so a stored 7 appears as <0> while settings
        // still hold 7 until EnsureDefaults runs.
        Prompt = $"ACTRECORDMODE (mode Action Recorder 0-2) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        // Rejected input returns Continue, so the same prompt stays open for another try and
        // settings are left unchanged.
        if (!TryParseCount(t, out int count))
        {
            ctx.Msg(
                $"ACTRECORDMODE: mode Action Recorder phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        // TryParseCount returns true only after IsValidCount passes, so the value written here is
        // always within 0-2.
        ctx.Settings.ActrecordmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ACTRECORDMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo mode Action Recorder hiện tại, không thu thập thêm.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Lưu dấu vết lần chạy + lời nhắc in ra đối tượng.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ActrecordmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Đường dẫn nội bộ: <c>ACTRECORDMODE 2</c> hoặc cài <c>actrecordmode = 2</c>.</summary>
    public static CommandResult RunActrecordmode(CommandContext ctx)
        => RunActrecordmode(ResolveCount(ctx.Settings), ctx);

    /// <summary>Đường dẫn nội bộ: đặt mode Action Recorder.</summary>
    public static CommandResult RunActrecordmode(int count, CommandContext ctx)
    {
        // This entry takes an int that has already been parsed, so the range check is repeated
        // here; for example, 3 gets the error message and Continue, and the setting keeps its old
        // value.
        if (!IsValidCount(count))
        {
            ctx.Msg(
                $"ACTRECORDMODE: mode Action Recorder phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.ActrecordmodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ActrecordmodeCount))
            settings.ActrecordmodeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ActrecordmodeCount))
            return DefaultCount;
        return settings.ActrecordmodeCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        string t = input.Trim();
        // Invariant culture is tried first and the current culture second. NumberStyles.Integer
        // allows surrounding whitespace and a leading sign, so "-1" parses and is then refused by
        // the range check.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // A false result can still leave a parsed number in count (for example, -1), so callers
        // must ignore count whenever this returns false.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        string last = settings.ActrecordmodeLastRun ? "true" : "false";
        return $"ACTRECORDMODE hiện tại: count={count}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"ACTRECORDMODE = {count}.";
    }
}
