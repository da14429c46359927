/*
 * Shows or sets DraftingSettings.CrosshaircolorEnabled as 0 or 1, with 0 as the fallback when the
 * stored value is neither. Start prompts with the resolved value. Typed text accepted as 0, 1, ON
 * or OFF by TryParseInput is stored and handed to Finish, which resets a bad value, sets
 * CrosshaircolorLastRun, reports and redraws. Enter only resets and reports. ResolveEnabled
 * substitutes the default without writing it, and EnsureDefaults writes it back. The static
 * RunCrosshaircolor overloads repeat the validate, store and finish path for callers that do not
 * use the prompt.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Global drafting setting: enable custom crosshair color (0=off, 1=on) (<c>CROSSHAIRCOLOR</c>).</summary>
public sealed class CrosshaircolorCommand : CadCommandBase
{
    /// <summary>Default crosshaircolor enabled (off).</summary>
    public const int DefaultEnabled = 0;

    public override string Name => "CROSSHAIRCOLOR";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveEnabled(ctx.Settings);
        Prompt = $"CROSSHAIRCOLOR (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // A parse failure and an out-of-range number both lead to the same usage message, and
        // nothing is stored.
        if (!TryParseInput(input, out int enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("CROSSHAIRCOLOR: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.CrosshaircolorEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CROSSHAIRCOLOR: đã hủy.");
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
        // The value is reset before CrosshaircolorLastRun is set and the message is built, so a
        // stored 5 would be recorded as 0.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.CrosshaircolorLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Resolves first, so a bad stored value becomes 0 and always passes the check in the
    /// two-argument overload.
    /// </summary>
    public static CommandResult RunCrosshaircolor(CommandContext ctx)
        => RunCrosshaircolor(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunCrosshaircolor(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("CROSSHAIRCOLOR: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.CrosshaircolorEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.CrosshaircolorEnabled))
            settings.CrosshaircolorEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.CrosshaircolorEnabled))
            return DefaultEnabled;
        return settings.CrosshaircolorEnabled;
    }

    /// <summary>Parse user input: 0, 1, on, or off.</summary>
    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string t = input.Trim();
        // ON and OFF match in any letter case, such as 'on' or 'Off', but the digit shortcuts
        // match only the exact strings '1' and '0'.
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

        // Numeric forms the shortcuts miss, such as '+1' or '01', still parse here and are
        // accepted only if they equal 0 or 1. '2' parses but fails IsValidEnabled, so false is
        // returned while enabled holds 2.
        if ((int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
             || int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
            && IsValidEnabled(enabled))
            return true;

        return false;
    }

    /// <summary>
    /// Only the exact values 0 and 1 are valid.
    /// </summary>
    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// Values other than 0 and 1 fall through to their invariant digits with no label, so 7 gives
    /// '7'.
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture),
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        int e = ResolveEnabled(settings);
        // The on/off word comes from the resolved value, not the raw setting, so a bad stored
        // value prints as 0 (off).
        return $"CROSSHAIRCOLOR hiện tại: enabled={e} ({(e == 1 ? "on" : "off")}), lastRun={(settings.CrosshaircolorLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int e = ResolveEnabled(settings);
        return $"CROSSHAIRCOLOR = {e} (vùng vẽ dùng).";
    }
}
