/*
 * Keeps the SECURELOAD on/off flag as the integer 0 or 1 in the shared DraftingSettings, along
 * with a flag showing that a value was recorded. Typed text is parsed by TryParseInput and written
 * straight to settings. Finish then sets the last-run flag, prints the value and redraws, while
 * Enter or a blank line only reports. ResolveEnabled reads any stored value outside 0–1 as
 * DefaultEnabled, and EnsureDefaults writes that default back, so status output never shows an
 * out-of-range number.
 */
using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>Quản lý SECURELOAD 0=off, 1=on: lưu cờ.</summary>
public sealed class SecureloadCommand : CadCommandBase
{
    /// <summary>
    /// Fallback whenever the stored flag is not 0 or 1, and the value TryParseInput sets its out
    /// parameter to before parsing.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "SECURELOAD";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"SECURELOAD (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // A value such as "2" ends here with the usage message and Continue, so settings stay
        // unchanged and the command waits for another entry.
        if (!TryParseInput(raw, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("SECURELOAD: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.SecureloadEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SECURELOAD: đã hủy.");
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
        // Set to true on every recorded value; nothing in this class sets it back to false.
        ctx.Settings.SecureloadLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the current value: a stored 5 resolves to 0, which is then written back and
    /// recorded as a run.
    /// </summary>
    public static CommandResult RunSecureload(CommandContext ctx)
        => RunSecureload(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunSecureload(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("SECURELOAD: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.SecureloadEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.SecureloadEnabled))
            settings.SecureloadEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.SecureloadEnabled))
            return DefaultEnabled;
        return settings.SecureloadEnabled;
    }

    /// <summary>
    /// ON and OFF match case-insensitively, but "1" and "0" match only as exact text. Any other
    /// numeral falls through to int parsing, invariant culture first and then current culture. So
    /// "01" parses to 1 and is accepted, while "2" parses but fails the 0–1 check, and the method
    /// returns false with enabled left at 2.
    /// </summary>
    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
            return false;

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

        if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled) ||
            int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
            return IsValidEnabled(enabled);

        return false;
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture)
    };

    public static string FormatStatus(DraftingSettings settings) =>
        $"SECURELOAD hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.SecureloadLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"SECURELOAD = {ResolveEnabled(settings)}.";
}
