/*
 * Stores an on/off switch as the integer 0 or 1 in DraftingSettings.WssettingsEnabled. Input may
 * be ON, OFF, 1, 0, or any integer text that parses to 0 or 1. Valid input is stored, and Finish
 * sets WssettingsLastRun, reports and redraws; invalid input returns Continue with a hint and
 * keeps the prompt open. Enter only reports. A stored value outside 0..1 is read as DefaultEnabled
 * by ResolveEnabled, and EnsureDefaults writes it back.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>WSSETTINGS — tách options.writestatus (switch bật/tắt) bằng dòng lệnh.</summary>
public sealed class WssettingsCommand : CadCommandBase
{
    public override string Name => "WSSETTINGS";

    /// <summary>
    /// Off is the fallback for any stored value that is not 0 or 1.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value, so a stored 3 appears as 0.
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"WSSETTINGS (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0) return OnEnter(ctx);

        if (!TryParseInput(trimmed, out var enabled))
        {
            ctx.Msg("WSSETTINGS: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }
        // The range test is repeated at the point where the value is stored, although
        // TryParseInput already ends with the same test.
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("WSSETTINGS: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.WssettingsEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("WSSETTINGS: đã hủy.");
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
        ctx.Settings.WssettingsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-records the resolved value; for example, a stored 3 becomes 0 and is marked as run.
    /// </summary>
    public static CommandResult RunWssettings(CommandContext ctx)
        => RunWssettings(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunWssettings(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("WSSETTINGS: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }
        ctx.Settings.WssettingsEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.WssettingsEnabled))
            settings.WssettingsEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.WssettingsEnabled))
            return DefaultEnabled;
        return settings.WssettingsEnabled;
    }

    /// <summary>Parses numeric 0/1, or English ON/OFF only.</summary>
    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var raw = input.Trim();
        // ON and OFF match in any letter case ("on", "Off"), while "1" and "0" must match exactly
        // after trimming.
        if (raw.Equals("ON", StringComparison.OrdinalIgnoreCase) || raw == "1")
        {
            enabled = 1;
            return true;
        }
        if (raw.Equals("OFF", StringComparison.OrdinalIgnoreCase) || raw == "0")
        {
            enabled = 0;
            return true;
        }
        // Reject other localized literals (e.g. KHI / TAT) — only ON/OFF and 0/1 are valid on the CAD command line.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled) &&
            !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
            return false;
        // Numeric forms that reach this point, such as "+1" or "01", parse to 1 and pass; "2"
        // parses but fails here.
        return IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// Values outside 0 and 1 print as plain invariant numbers, so 7 gives "7".
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture),
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        var enabled = ResolveEnabled(settings);
        // Only 1 is labelled on; ResolveEnabled already maps every other value to 0.
        var label = enabled == 1 ? "on" : "off";
        var last = settings.WssettingsLastRun ? "true" : "false";
        return $"WSSETTINGS hiện tại: enabled={enabled} ({label}), lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var enabled = ResolveEnabled(settings);
        // The message notes that the WSSETTINGS dialog was not opened.
        return $"WSSETTINGS = {enabled} (chưa mở hộp thoại WSSETTINGS).";
    }
}
