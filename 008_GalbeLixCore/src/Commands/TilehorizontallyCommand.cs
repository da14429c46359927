/*
 * Keeps a 0/1 value, TilehorizontallyEnabled, in DraftingSettings, along with a flag showing that
 * the command has run. Typed input and the headless RunTilehorizontally overloads follow the same
 * path: they parse or validate, store the value, and then call Finish. Finish normalizes the
 * settings, marks TilehorizontallyLastRun, reports and redraws. Enter or blank text only reports
 * the current state. A stored value outside 0 and 1 is read as DefaultEnabled by ResolveEnabled
 * and written back as that by EnsureDefaults.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TILEHORIZONTALLY — 0 / 1 / ON / OFF. Tile viewports horizontally (MVI; model-space only).
/// Default: 0 (off). Headless path: <see cref="RunTilehorizontally"/>.
/// </summary>
public sealed class TilehorizontallyCommand : CadCommandBase
{
    /// <summary>Seed value when settings store an unset / invalid enabled.</summary>
    public const int DefaultEnabled = 0;

    public override string Name => "TILEHORIZONTALLY";

    public override void Start(CommandContext ctx)
    {
        // The default shown in angle brackets is the resolved value, so an invalid stored number
        // appears as 0.
        var enabled = ResolveEnabled(ctx.Settings);
        Prompt = $"TILEHORIZONTALLY (0=off, 1=on, ON/OFF) <{enabled}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Rejected input returns Continue, which keeps the command open so the user can retype.
        if (!TryParseInput(input, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("TILEHORIZONTALLY: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.TilehorizontallyEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TILEHORIZONTALLY: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // The stored value is normalized before the report, so even a plain report repairs an
        // out-of-range setting.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set on every successful store, even when the value did not change.
        ctx.Settings.TilehorizontallyLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Headless: default enabled (<see cref="DefaultEnabled"/>); records last run.</summary>
    public static CommandResult RunTilehorizontally(CommandContext ctx) =>
        RunTilehorizontally(ResolveEnabled(ctx.Settings), ctx);

    /// <summary>Headless: sets enabled (0/1) and records last run.</summary>
    public static CommandResult RunTilehorizontally(int enabled, CommandContext ctx)
    {
        // An invalid argument returns Continue rather than Cancelled, and settings are left
        // untouched.
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("TILEHORIZONTALLY: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.TilehorizontallyEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.TilehorizontallyEnabled))
            settings.TilehorizontallyEnabled = DefaultEnabled;
    }

    /// <summary>
    /// Read-only counterpart of EnsureDefaults: it maps an invalid stored value to DefaultEnabled
    /// without writing it back.
    /// </summary>
    public static int ResolveEnabled(Drafting.DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.TilehorizontallyEnabled))
            return DefaultEnabled;

        return settings.TilehorizontallyEnabled;
    }

    /// <summary>Parse 0/1, ON, or OFF. Returns false for invalid input.</summary>
    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // The words are matched without regard to case, so "on", "On" and "ON" all give 1.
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

        // Other numeric forms are parsed with the invariant culture and then the current culture,
        // and are accepted only if they equal 0 or 1. For example, "01" or "+1" gives 1, while "2"
        // returns false with enabled left at 2, so callers must check the result rather than the
        // out value.
        return (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
                || int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
               && IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// Labels 0 and 1; any other number comes back as plain invariant digits.
    /// </summary>
    public static string FormatEnabled(int enabled) =>
        enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// The number and the on/off word both come from ResolveEnabled, so an invalid stored value is
    /// reported as 0 (off).
    /// </summary>
    public static string FormatStatus(Drafting.DraftingSettings settings) =>
        $"TILEHORIZONTALLY hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.TilehorizontallyLastRun ? "true" : "false")}";

    public static string FormatRecorded(Drafting.DraftingSettings settings) =>
        $"TILEHORIZONTALLY = {ResolveEnabled(settings)}.";
}
