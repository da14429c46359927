/*
 * Shows or stores an on/off flag for ALIASEDIT as the integer 0 or 1 in DraftingSettings. Typed
 * input can be ON, OFF, 0 or 1, or any integer text that parses to 0 or 1. A valid value goes into
 * AliaseditEnabled, and Finish sets LastRun, reports and redraws. Enter or blank input only
 * reports the state. A stored value other than 0 or 1 reads as 0 through ResolveEnabled, and
 * EnsureDefaults writes 0 back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>AutoCAD ALIASEDIT — bật/tắt trình sửa alias (0/1, ON/OFF), lưu enabled.</summary>
public sealed class AliaseditCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "ALIASEDIT";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"ALIASEDIT (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
        {
            return OnEnter(ctx);
        }

        // Input must both parse and be 0 or 1. Otherwise the command returns Continue and waits
        // for another entry.
        if (!TryParseInput(t, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("ALIASEDIT: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.AliaseditEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ALIASEDIT: đã hủy.");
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
        ctx.Settings.AliaseditLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved state, so an invalid stored value is replaced by 0 before being
    /// recorded.
    /// </summary>
    public static CommandResult RunAliasedit(CommandContext ctx)
    {
        var enabled = ResolveEnabled(ctx.Settings);
        return RunAliasedit(enabled, ctx);
    }

    public static CommandResult RunAliasedit(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("ALIASEDIT: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.AliaseditEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.AliaseditEnabled))
        {
            settings.AliaseditEnabled = DefaultEnabled;
        }
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.AliaseditEnabled))
        {
            return DefaultEnabled;
        }

        return settings.AliaseditEnabled;
    }

    /// <summary>
    /// ON and OFF match in any letter case, while "1" and "0" match exactly. Other numerals such as
    /// "01" or "+1" reach int.TryParse and succeed only if they equal 0 or 1. For example, "2"
    /// returns false with enabled set to 2.
    /// </summary>
    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var t = input.Trim();
        if (t.Equals("ON", StringComparison.OrdinalIgnoreCase) || t == "1")
        {
            enabled = 1;
            return true;
        }

        if (t.Equals("OFF", StringComparison.OrdinalIgnoreCase) || t == "0")
        {
            enabled = 0;
            return true;
        }

        if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            || int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
        {
            return IsValidEnabled(enabled);
        }

        return false;
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// Labels 0 and 1, and prints any other value as a plain invariant number.
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture)
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        var enabled = ResolveEnabled(settings);
        // Every value except 1 is labelled off. ResolveEnabled has already limited the value to 0
        // or 1.
        var label = enabled == 1 ? "on" : "off";
        var lastRun = settings.AliaseditLastRun ? "true" : "false";
        return $"ALIASEDIT hiện tại: enabled={enabled} ({label}), lastRun={lastRun}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var enabled = ResolveEnabled(settings);
        return $"ALIASEDIT = {enabled} (chưa mở trình sửa alias).";
    }
}
