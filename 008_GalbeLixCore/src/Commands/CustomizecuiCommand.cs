/*
 * Holds an on/off switch for CUI customization, kept as 0 or 1 in the drafting settings with 0 as
 * the default. Entries of 0, 1, ON or OFF, in any letter case, are converted by TryParseInput. An
 * accepted value is written to settings, and Finish then fixes any invalid stored value, marks the
 * command as run, reports and redraws. An empty entry or Enter reports the current state, and
 * rejected text leaves the command waiting for another try.
 */
namespace GalbeLix.Core.Commands;

public sealed class CustomizecuiCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "CUSTOMIZECUI";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"CUSTOMIZECUI (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var line = (text ?? "").Trim();
        if (string.IsNullOrEmpty(line))
            return OnEnter(ctx);

        // A value is stored only if it both parses and lies in 0–1. "OFF" gives 0 and is stored,
        // whereas "3" is refused with a message.
        if (!TryParseInput(line, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("CUSTOMIZECUI: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.CustomizecuiEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CUSTOMIZECUI: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Calls EnsureDefaults before reporting, so just viewing the state can reset an invalid stored
    /// value to 0. The last-run flag is not touched.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.CustomizecuiLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Applies the resolved value back through the validating overload. This sets the last-run flag
    /// and redraws even when the value does not change.
    /// </summary>
    public static CommandResult RunCustomizecui(CommandContext ctx) =>
        RunCustomizecui(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunCustomizecui(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("CUSTOMIZECUI: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.CustomizecuiEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.CustomizecuiEnabled))
            settings.CustomizecuiEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(Drafting.DraftingSettings settings) =>
        IsValidEnabled(settings.CustomizecuiEnabled) ? settings.CustomizecuiEnabled : DefaultEnabled;

    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var text = input.Trim();
        // Keyword and literal-digit matches return before number parsing, so these common answers
        // avoid culture-dependent parsing.
        if (text.Equals("ON", StringComparison.OrdinalIgnoreCase) || text == "1")
        {
            enabled = 1;
            return true;
        }

        if (text.Equals("OFF", StringComparison.OrdinalIgnoreCase) || text == "0")
        {
            enabled = 0;
            return true;
        }

        // Remaining text is parsed with invariant culture, then with the current culture. "00"
        // becomes 0 and passes, while "10" parses and then fails the range.
        if (!int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out enabled)
            && !int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out enabled))
        {
            return false;
        }

        return IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is >= 0 and <= 1;

    public static string FormatEnabled(int enabled) =>
        enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };

    public static string FormatStatus(Drafting.DraftingSettings settings) =>
        $"CUSTOMIZECUI hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.CustomizecuiLastRun ? "true" : "false")}";

    public static string FormatRecorded(Drafting.DraftingSettings settings) =>
        $"CUSTOMIZECUI = {ResolveEnabled(settings)} (chưa mở CUI editor).";
}
