/*
 * Lets the user view or set the Design Center state, a 0-or-1 value stored in
 * DraftingSettings.AdcstateCount with 0 as the default. Start puts the resolved value in the
 * prompt and prints the status line. OnText parses a typed value, stores it if it is valid, and
 * passes to Finish, which sets AdcstateLastRun, prints "ADCSTATE = n." and redraws. Blank input or
 * Enter reports the state without changing it. An invalid stored value is shown as 0 and is
 * written back as 0 only when ReportCurrent or Finish runs.
 */
using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>Phong cách AutoCAD <c>ADCSTATE</c>: bật/tắt Design Center và lưu vào <see cref="DraftingSettings.AdcstateCount"/>.</summary>
public sealed class AdcstateCommand : CadCommandBase
{
    public override string Name => "ADCSTATE";

    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        // A stored value such as 2 appears as <0> here, because ResolveCount reads it without
        // repairing settings.
        Prompt = $"ADCSTATE (trạng thái Thư viện đối tượng 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        // Only "0" or "1", after trimming, pass this check; "2", "-1" or "yes" print the range
        // message and leave the prompt open.
        if (!TryParseCount(t, out int count))
        {
            ctx.Msg(
                $"ADCSTATE: trạng thái Thư viện đối tượng phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        // Storing before Finish matters, because Finish and FormatRecorded read the value back
        // from settings rather than from this local.
        ctx.Settings.AdcstateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ADCSTATE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo trạng thái Design Center hiện tại, không thu thập thêm.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Lưu dấu vết lần chạy + lời nhắc in ra đối tượng.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Finish repairs an invalid stored value before setting LastRun, so it also prints a value
        // within range when it is called directly.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.AdcstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Đường dẫn nội bộ: <c>ADCSTATE 1</c> hoặc cài <c>adcstate = 1</c>.</summary>
    public static CommandResult RunAdcstate(CommandContext ctx)
        => RunAdcstate(ResolveCount(ctx.Settings), ctx);

    /// <summary>Đường dẫn nội bộ: đặt trạng thái Design Center.</summary>
    public static CommandResult RunAdcstate(int count, CommandContext ctx)
    {
        // The no-argument RunAdcstate feeds in the resolved value, which always passes; for
        // example, a stored 5 is re-applied as 0 and LastRun is set.
        if (!IsValidCount(count))
        {
            ctx.Msg(
                $"ADCSTATE: trạng thái Thư viện đối tượng phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.AdcstateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AdcstateCount))
            settings.AdcstateCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AdcstateCount))
            return DefaultCount;
        return settings.AdcstateCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        string t = input.Trim();
        // Invariant culture is tried before the current culture; with NumberStyles.Integer, " +1 "
        // parses to 1 and is accepted.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive, so only 0 and 1 are valid.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        string last = settings.AdcstateLastRun ? "true" : "false";
        return $"ADCSTATE hiện tại: count={count}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"ADCSTATE = {count}.";
    }
}
