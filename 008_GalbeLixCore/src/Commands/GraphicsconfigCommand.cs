/*
 * Stores the GRAPHICSCONFIG switch, 0 or 1, and a last-run flag in DraftingSettings. Typed text,
 * or the argument to RunGraphicsconfig, is validated and then written to GraphicsconfigEnabled.
 * Finish then normalizes the setting, sets GraphicsconfigLastRun and redraws. Enter or empty text
 * only reports the current state. Any stored value other than 0 or 1 is read as 0 by
 * ResolveEnabled and reset to 0 by EnsureDefaults.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// GRAPHICSCONFIG — tuyến gọn cho bộ nhớ mẫu lần chạy GRAPHICSCONFIG cuối.
/// 0=off, 1=on.
/// </summary>
public sealed class GraphicsconfigCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "GRAPHICSCONFIG";

    public override void Start(CommandContext ctx)
    {
        int value = ResolveEnabled(ctx.Settings);
        Prompt = "GRAPHICSCONFIG (0=off, 1=on, ON/OFF) <" + value + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input is treated as empty and handled like Enter.
        string s = (text ?? "").Trim();
        if (string.IsNullOrEmpty(s))
        {
            return OnEnter(ctx);
        }

        // Unrecognized text leaves the prompt open with Continue and keeps the stored value.
        if (!TryParseInput(s, out int value))
        {
            ctx.Msg("GRAPHICSCONFIG: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.GraphicsconfigEnabled = value;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GRAPHICSCONFIG: đã hủy.");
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
        ctx.Settings.GraphicsconfigLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Without an argument, this re-applies the resolved current value, so the call still sets the
    /// last-run flag and redraws.
    /// </summary>
    public static CommandResult RunGraphicsconfig(CommandContext ctx) =>
        RunGraphicsconfig(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunGraphicsconfig(int enabled, CommandContext ctx)
    {
        // An invalid value writes nothing and returns Continue, the same result as bad typed
        // input.
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("GRAPHICSCONFIG: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.GraphicsconfigEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // This writes the default back, unlike ResolveEnabled, which only reads: a stored 5
        // becomes 0.
        if (!IsValidEnabled(settings.GraphicsconfigEnabled))
        {
            settings.GraphicsconfigEnabled = DefaultEnabled;
        }
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.GraphicsconfigEnabled))
        {
            return DefaultEnabled;
        }

        return settings.GraphicsconfigEnabled;
    }

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string s = input.Trim();
        // ON and OFF are matched case-insensitively; "1" and "0" are matched as exact strings
        // before any numeric parse.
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

        // Other numeric forms such as "01" or "+1" parse to an int and are accepted only when the
        // result is 0 or 1; "2" parses but returns false.
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled) &&
            !int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
        {
            return false;
        }

        return IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled == 0 || enabled == 1;

    /// <summary>
    /// Labels 0 and 1 with their meaning and prints any other value as plain invariant digits; for
    /// example, 3 gives "3".
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture),
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        int enabled = ResolveEnabled(settings);
        // The status line uses the resolved value, so an invalid stored value appears as 0 (off).
        return $"GRAPHICSCONFIG hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), lastRun={(settings.GraphicsconfigLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int enabled = ResolveEnabled(settings);
        return $"GRAPHICSCONFIG = {enabled} (chưa mở hộp thoại hiệu năng đồ họa).";
    }
}
