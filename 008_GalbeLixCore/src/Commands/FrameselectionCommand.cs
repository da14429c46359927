/*
 * Keeps frame selection as 0 (off) or 1 (on) in DraftingSettings.FrameselectionEnabled and sets
 * FrameselectionLastRun each time a value is recorded. Input can be ON, OFF, 0 or 1; TryParseInput
 * parses it, and Finish repairs the settings with EnsureDefaults, reports the value and redraws.
 * Unlike the other frame settings, the default here is 1, so an invalid stored value resolves, and
 * is repaired, to on.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FRAMESELECTION — remembers frame selection off (0) or on (1), last run only.
/// </summary>
public sealed class FrameselectionCommand : CadCommandBase
{
    public const int DefaultEnabled = 1;

    public override string Name => "FRAMESELECTION";

    public override void Start(CommandContext ctx)
    {
        var enabled = ResolveEnabled(ctx.Settings);
        Prompt = $"FRAMESELECTION (0=off, 1=on, ON/OFF) <{enabled}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // A failed parse and a number other than 0 or 1 both keep the prompt open with the same
        // hint.
        if (!TryParseInput(raw, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("FRAMESELECTION: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.FrameselectionEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("FRAMESELECTION: đã hủy.");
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
        ctx.Settings.FrameselectionLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-records the current value; an invalid stored value resolves to 1, so this overload always
    /// completes.
    /// </summary>
    public static CommandResult RunFrameselection(CommandContext ctx)
    {
        var enabled = ResolveEnabled(ctx.Settings);
        return RunFrameselection(enabled, ctx);
    }

    public static CommandResult RunFrameselection(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("FRAMESELECTION: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.FrameselectionEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Any stored value other than 0 or 1 is overwritten with 1 before the value is reported or
        // recorded.
        if (!IsValidEnabled(settings.FrameselectionEnabled))
            settings.FrameselectionEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
        => IsValidEnabled(settings.FrameselectionEnabled) ? settings.FrameselectionEnabled : DefaultEnabled;

    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var raw = input.Trim();
        // Keywords are matched ignoring case, so 'on', 'On' and 'ON' all give 1, while the digit
        // forms must match the text exactly.
        if (raw.Equals("ON", StringComparison.OrdinalIgnoreCase) ||
            raw == "1")
        {
            enabled = 1;
            return true;
        }

        if (raw.Equals("OFF", StringComparison.OrdinalIgnoreCase) ||
            raw == "0")
        {
            enabled = 0;
            return true;
        }

        // Other numeric spellings such as '01' or '+1' still parse to a valid value; '2' parses
        // but fails the final range check.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled) &&
            !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
            return false;

        return IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled)
        => enabled is 0 or 1;

    /// <summary>
    /// Labels a value as off or on and falls back to the bare number for anything else.
    /// </summary>
    public static string FormatEnabled(int enabled)
        => enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture),
        };

    public static string FormatStatus(DraftingSettings settings)
    {
        var enabled = ResolveEnabled(settings);
        var last = settings.FrameselectionLastRun ? "true" : "false";
        // Reports the resolved value, not the raw stored one, so an invalid setting shows as 1
        // (on) even before EnsureDefaults repairs it.
        return $"FRAMESELECTION hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var enabled = ResolveEnabled(settings);
        return $"FRAMESELECTION = {enabled}.";
    }
}
