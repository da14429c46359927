/*
 * Reads and writes the DESIGNFEED on/off flag kept in `ctx.Settings.DesignfeedEnabled`. Start
 * shows the current state. Enter reports it unchanged. Typed text is parsed, validated and stored,
 * then `Finish` marks the last run, reports and redraws. Any stored value other than 0 or 1 is
 * read as `DefaultEnabled` by `ResolveEnabled`, and `EnsureDefaults` writes that fallback back
 * into the settings.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DESIGNFEED settings command.
/// </summary>
public sealed class DesignfeedCommand : CadCommandBase
{
    /// <summary>
    /// This is the fallback used whenever the stored value is outside 0..1, and the first value
    /// `TryParseInput` gives its out parameter.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "DESIGNFEED";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        // The prompt shows the resolved value, so a stored 7 displays as 0 without being changed
        // here.
        Prompt = $"DESIGNFEED (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        // Blank input acts like Enter: it reports the status and completes with the setting left
        // as it was.
        if (string.IsNullOrEmpty(input)) return OnEnter(ctx);

        // Bad text returns Continue, so the command stays open and the user can type again.
        if (!TryParseInput(input, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("DESIGNFEED: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.DesignfeedEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DESIGNFEED: đã hủy.");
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
        // `DesignfeedLastRun` is set true for either value, and the message states the panel was
        // not opened.
        ctx.Settings.DesignfeedLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Runs DESIGNFEED with the current <c>DesignfeedEnabled</c> value and
    /// completes the command.
    /// </summary>
    public static CommandResult RunDesignfeed(CommandContext ctx)
        => RunDesignfeed(ResolveEnabled(ctx.Settings), ctx);

    /// <summary>
    /// This applies the same check as `OnText` for callers that already hold an int. An invalid
    /// value returns Continue and leaves the settings untouched.
    /// </summary>
    public static CommandResult RunDesignfeed(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("DESIGNFEED: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.DesignfeedEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(GalbeLix.Core.Drafting.DraftingSettings settings)
    {
        // Unlike `ResolveEnabled`, which only reads, this repairs the stored value in place.
        if (!IsValidEnabled(settings.DesignfeedEnabled))
            settings.DesignfeedEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(GalbeLix.Core.Drafting.DraftingSettings settings)
        => IsValidEnabled(settings.DesignfeedEnabled) ? settings.DesignfeedEnabled : DefaultEnabled;

    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var s = input.Trim();
        if (string.Equals(s, "ON", StringComparison.OrdinalIgnoreCase) || s == "1")
        {
            enabled = 1;
            return true;
        }
        if (string.Equals(s, "OFF", StringComparison.OrdinalIgnoreCase) || s == "0")
        {
            enabled = 0;
            return true;
        }

        // Invariant culture is tried first, then the current culture. For example, "01" parses to
        // 1 and is accepted, while "2" parses but fails `IsValidEnabled`, so the method returns
        // false with `enabled` holding 2.
        return (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled) ||
                int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
            && IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled)
        => enabled is 0 or 1;

    /// <summary>
    /// Values out of range are printed as the raw number, so 5 becomes "5".
    /// </summary>
    public static string FormatEnabled(int enabled)
        => enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture)
        };

    public static string FormatStatus(GalbeLix.Core.Drafting.DraftingSettings settings)
    {
        var enabled = ResolveEnabled(settings);
        // The resolved value is reported, so a stored 7 reads as enabled=0 (off).
        return $"DESIGNFEED hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), lastRun={(settings.DesignfeedLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(GalbeLix.Core.Drafting.DraftingSettings settings)
    {
        var enabled = ResolveEnabled(settings);
        return $"DESIGNFEED = {enabled} (chưa mở Design Feed panel).";
    }
}
