/*
 * Keeps the line-fading switch in DraftingSettings as the integer 0 or 1 and accepts 0, 1, ON or
 * OFF as typed input. OnText and the RunLinefading overloads validate the value, store it and end
 * in Finish. Finish repairs any out-of-range stored value, sets the last-run flag, reports and
 * redraws. ResolveEnabled reads without writing and maps anything other than 0 or 1 to the default
 * 0, while EnsureDefaults writes that repair back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LINEFADING — cờ bật/tắt làm mờ nét.
/// <para>
/// <see cref="DraftingSettings.LinefadingEnabled"/> chỉ nhận <c>0</c> hoặc <c>1</c> (mặc định 0). Gõ
/// <c>ON</c> / <c>OFF</c> đều được lưu ra số. <see cref="DraftingSettings.LinefadingLastRun"/> là dấu
/// "true" / "false". Lệnh chỉ ghi trạng thái.
/// </para>
/// </summary>
public sealed class LinefadingCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "LINEFADING";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"LINEFADING (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter reports the current state and completes without changing it.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        // On failure the command returns Continue and stays active so that another value can be
        // typed.
        if (!TryParseInput(t, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("LINEFADING: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.LinefadingEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LINEFADING: đã hủy.");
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
        ctx.Settings.LinefadingLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Đặt trạng thái fade. Giá trị được lưu đúng 0 hoặc 1.
    /// </summary>
    public static CommandResult RunLinefading(CommandContext ctx)
        => RunLinefading(ResolveEnabled(ctx.Settings), ctx);

    /// <summary>
    /// Any integer other than 0 or 1 gives a message and Continue, and nothing is written. The
    /// parameterless overload passes the resolved current value, so it stores the same state, or 0
    /// if the stored one was invalid, and sets the last-run flag.
    /// </summary>
    public static CommandResult RunLinefading(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("LINEFADING: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.LinefadingEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.LinefadingEnabled))
            settings.LinefadingEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.LinefadingEnabled))
            return DefaultEnabled;

        return settings.LinefadingEnabled;
    }

    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var s = input.Trim();
        // Keywords match case-insensitively, so "on", "On" and "ON" all give 1. The literals "1"
        // and "0" are checked before any numeric parse.
        if (s.Equals("ON", StringComparison.OrdinalIgnoreCase) || s == "1")
        {
            enabled = 1;
            return true;
        }

        if (s.Equals("OFF", StringComparison.OrdinalIgnoreCase) || s == "0")
        {
            enabled = 0;
            return true;
        }

        // Other numeric forms still succeed when they equal 0 or 1, so "+1" and "01" both give 1.
        // "2" parses but fails IsValidEnabled, so the method returns false even though enabled
        // then holds 2.
        return (int.TryParse(
                    s,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out enabled)
                || int.TryParse(
                    s,
                    NumberStyles.Integer,
                    CultureInfo.CurrentCulture,
                    out enabled))
               && IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// Values other than 0 and 1 are shown as the bare number, without an on or off label.
    /// </summary>
    public static string FormatEnabled(int enabled)
        => enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture)
        };

    public static string FormatStatus(DraftingSettings settings)
    {
        var enabled = ResolveEnabled(settings);
        // The text is built from the resolved value, so a corrupt stored value is reported as "0
        // (off)".
        return $"LINEFADING hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), lastRun=" +
            $"{(settings.LinefadingLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
        => $"LINEFADING = {ResolveEnabled(settings)}.";
}
