/*
 * Reads and sets LimcheckCount in DraftingSettings, a value limited to 0 or 1, with 0 as the
 * fallback for any out-of-range stored value. On Start it shows the current value, Enter reports
 * it, and typed 0, 1, ON or OFF is parsed and committed through Finish, which also sets
 * LimcheckLastRun. The public static helpers give callers the same parse, validate and commit
 * steps without the prompt flow.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>LIMCHECK — bật/tắt kiểm tra giới hạn (0 = tắt, 1 = bật), tương tự AutoCAD.</summary>
public sealed class LimcheckCommand : CadCommandBase
{
    /// <summary>Mặc định AutoCAD: không kiểm tra giới hạn.</summary>
    public const int DefaultCount = 0;

    /// <summary>
    /// Bounds used by IsValidCount; stored values outside them are treated as the default.
    /// </summary>
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "LIMCHECK";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount only reads, so an invalid stored value is shown as 0 without being written
        // back yet.
        var hien = ResolveCount(ctx.Settings);
        Prompt = $"LIMCHECK (kiểm tra giới hạn 0=tắt 1=bật, ON/OFF) <{hien}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var s = (text ?? "").Trim();
        if (string.IsNullOrEmpty(s))
            return OnEnter(ctx);

        // Unparseable or out-of-range text keeps the command running so the user can retry.
        if (!TryParseCount(s, out var count))
        {
            ctx.Msg("LIMCHECK: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.LimcheckCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LIMCHECK: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo <c>LIMCHECK</c> hiện tại (AutoCAD <c>LIMCHECK</c> Enter).</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Unlike ResolveCount, this writes the default back when the stored value is out of range.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Hoàn tất LIMCHECK (AutoCAD dùng <c>RecordSetting</c>).</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Records that a run has set the value; FormatStatus reports this as lastRun.
        ctx.Settings.LimcheckLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <inheritdoc cref="RunLimcheck(int, CommandContext)"/>
    public static CommandResult RunLimcheck(CommandContext ctx) => RunLimcheck(ResolveCount(ctx.Settings), ctx);

    /// <summary>Đặt và hoàn tất LIMCHECK khi count hợp lệ.</summary>
    public static CommandResult RunLimcheck(int count, CommandContext ctx)
    {
        // Out-of-range counts leave the settings untouched and return Continue rather than
        // Completed.
        if (!IsValidCount(count))
        {
            ctx.Msg("LIMCHECK: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.LimcheckCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LimcheckCount))
            settings.LimcheckCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LimcheckCount))
            return DefaultCount;

        return settings.LimcheckCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        // count starts at the default, but after a failed range check it holds the parsed value,
        // e.g. "2" gives count 2 and false.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var s = input.Trim();
        if (s.Equals("ON", StringComparison.OrdinalIgnoreCase) || s == "1")
        {
            count = 1;
            return true;
        }

        if (s.Equals("OFF", StringComparison.OrdinalIgnoreCase) || s == "0")
        {
            count = 0;
            return true;
        }

        // Invariant culture is tried first, then the current culture; NumberStyles.Integer allows
        // a sign, so "+1" or "01" become 1.
        if (!int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"LIMCHECK hiện tại: count={ResolveCount(settings)}, lastRun={(settings.LimcheckLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"LIMCHECK = {ResolveCount(settings)}.";
}
