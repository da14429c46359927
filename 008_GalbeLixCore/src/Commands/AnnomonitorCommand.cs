/*
 * Keeps ANNOMONITOR in DraftingSettings as an integer flag, 0 for off and 1 for on, with default
 * 0. Typed text goes through TryParseInput, which accepts ON, OFF or any integer equal to 0 or 1.
 * A valid result is stored, and Finish sets AnnomonitorLastRun, prints the value and requests a
 * redraw. Enter or blank text only reports. ResolveEnabled shows an invalid stored value as the
 * default, while EnsureDefaults writes the default back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class AnnomonitorCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "ANNOMONITOR";

    public override void Start(CommandContext ctx)
    {
        var enabled = ResolveEnabled(ctx.Settings);
        // The prompt shows the resolved flag, so an invalid stored 3 appears as <0>.
        Prompt = $"ANNOMONITOR (0=off, 1=on, ON/OFF) <{enabled}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseInput(trimmed, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("ANNOMONITOR: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.AnnomonitorEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ANNOMONITOR: đã hủy.");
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
        ctx.Settings.AnnomonitorLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunAnnomonitor(CommandContext ctx)
        => RunAnnomonitor(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunAnnomonitor(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("ANNOMONITOR: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.AnnomonitorEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.AnnomonitorEnabled))
            settings.AnnomonitorEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
        => IsValidEnabled(settings.AnnomonitorEnabled) ? settings.AnnomonitorEnabled : DefaultEnabled;

    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var trimmed = input.Trim();
        // Exact "1" and "0", and the words ON and OFF in any case, are matched before numeric
        // parsing.
        if (trimmed.Equals("ON", StringComparison.OrdinalIgnoreCase) || trimmed == "1")
        {
            enabled = 1;
            return true;
        }

        if (trimmed.Equals("OFF", StringComparison.OrdinalIgnoreCase) || trimmed == "0")
        {
            enabled = 0;
            return true;
        }

        // Other numerals reach the integer parse, so "+1" or "01" still count as 1, while "2"
        // parses but is rejected below.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
        {
            return false;
        }

        // A false return can leave enabled holding the out-of-range parse, for example 2.
        return IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled)
        => enabled is 0 or 1;

    /// <summary>
    /// Labels only 0 and 1; any other value prints as plain invariant digits.
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// The on/off word comes from comparing the resolved flag with 1, so a stored 1 prints
    /// "enabled=1 (on)".
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"ANNOMONITOR hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.AnnomonitorLastRun ? "true" : "false")}";

    /// <summary>
    /// Prints the bare number, for example "ANNOMONITOR = 1.", without the on/off label that
    /// FormatEnabled adds.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"ANNOMONITOR = {ResolveEnabled(settings)}.";
}
