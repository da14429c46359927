/*
 * Views or sets an on/off customize flag, kept as 0 or 1 in the drafting settings and defaulting
 * to 0. Input may be 0, 1, ON or OFF in any letter case, and TryParseInput turns it into an
 * integer. A valid value is stored before Finish normalises settings, sets the last-run flag,
 * reports and redraws. Blank input or Enter only reports, and an unrecognised entry keeps the
 * command prompting.
 */
namespace GalbeLix.Core.Commands;

public sealed class CustomizeCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "CUSTOMIZE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"CUSTOMIZE (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var line = (text ?? "").Trim();
        if (string.IsNullOrEmpty(line))
            return OnEnter(ctx);

        // Both checks must pass. For example "on" yields 1 and is stored, while "yes" fails
        // parsing and "2" fails the range, each leaving the command active.
        if (!TryParseInput(line, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("CUSTOMIZE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.CustomizeEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CUSTOMIZE: đã hủy.");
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
        ctx.Settings.CustomizeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value, so an invalid stored value such as 7 is reset to 0 and the
    /// last-run flag is set.
    /// </summary>
    public static CommandResult RunCustomize(CommandContext ctx) =>
        RunCustomize(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunCustomize(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("CUSTOMIZE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.CustomizeEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.CustomizeEnabled))
            settings.CustomizeEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(Drafting.DraftingSettings settings) =>
        IsValidEnabled(settings.CustomizeEnabled) ? settings.CustomizeEnabled : DefaultEnabled;

    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var text = input.Trim();
        // Keywords and the exact digits are matched before any number parsing, so "On" maps
        // straight to 1 without culture rules.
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

        // Other numeric forms such as "01" or "+1" parse to 1 and pass. "-1" parses but fails the
        // range, and text such as "maybe" fails under both cultures.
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

    /// <summary>
    /// Labels 0 as off and 1 as on, and prints any other value as the bare number, so 5 becomes
    /// "5".
    /// </summary>
    public static string FormatEnabled(int enabled) =>
        enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// Any resolved value other than 1 is labelled off; since resolution keeps values in 0–1, that
    /// means 0.
    /// </summary>
    public static string FormatStatus(Drafting.DraftingSettings settings) =>
        $"CUSTOMIZE hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.CustomizeLastRun ? "true" : "false")}";

    public static string FormatRecorded(Drafting.DraftingSettings settings) =>
        $"CUSTOMIZE = {ResolveEnabled(settings)} (chưa mở CUI/Customize UI).";
}
