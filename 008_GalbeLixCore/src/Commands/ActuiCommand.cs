/*
 * Lets the user view or set the Action Recorder UI value, an integer from 0 to 6 stored in
 * DraftingSettings.ActuiCount. The default is 6, not 0, so any out-of-range stored value resolves
 * to 6. Text input is trimmed, parsed and range-checked. A valid value is stored and then passed
 * to Finish, which repairs defaults, sets ActuiLastRun, prints the value and redraws. Blank input
 * only reports the current state and completes without changing the value.
 */
using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>Phong cách AutoCAD <c>ACTUI</c>: hiện Action Recorder UI (0-6) lưu vào <see cref="DraftingSettings.ActuiCount"/>.</summary>
public sealed class ActuiCommand : CadCommandBase
{
    public override string Name => "ACTUI";

    public const int DefaultCount = 6;
    public const int MinCount = 0;
    public const int MaxCount = 6;

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        // A stored -2 or 9 shows here as <6> because ResolveCount substitutes the default without
        // writing it to settings.
        Prompt = $"ACTUI (giao diện Action Recorder 0-6) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        // Any parse or range failure, such as "7", "abc" or "1.5", lands here and keeps the
        // command waiting with Continue.
        if (!TryParseCount(t, out int count))
        {
            ctx.Msg(
                $"ACTUI: giao diện Action Recorder phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.ActuiCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ACTUI: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo giao diện Action Recorder hiện tại, không thu thập thêm.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Only ReportCurrent and Finish write the default back through EnsureDefaults; Start and
        // the format helpers only substitute it when reading.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Lưu dấu vết lần chạy + lời nhắc in ra đối tượng.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ActuiLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Đường dẫn nội bộ: <c>ACTUI 2</c> hoặc cài <c>actui = 2</c>.</summary>
    public static CommandResult RunActui(CommandContext ctx)
        => RunActui(ResolveCount(ctx.Settings), ctx);

    /// <summary>Đường dẫn nội bộ: đặt giao diện Action Recorder.</summary>
    public static CommandResult RunActui(int count, CommandContext ctx)
    {
        // When called through RunActui(ctx), the value comes from ResolveCount and always passes
        // this check; an int from another caller, such as 7, is refused.
        if (!IsValidCount(count))
        {
            ctx.Msg(
                $"ACTUI: giao diện Action Recorder phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.ActuiCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ActuiCount))
            settings.ActuiCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ActuiCount))
            return DefaultCount;
        return settings.ActuiCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        // count starts at 0 rather than DefaultCount, so on blank input the out value is 0;
        // callers should rely only on the returned bool.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        string t = input.Trim();
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive, so 0 and 6 pass while -1 and 7 fail.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        string last = settings.ActuiLastRun ? "true" : "false";
        return $"ACTUI hiện tại: count={count}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"ACTUI = {count}.";
    }
}
