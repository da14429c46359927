/*
 * Implements an interactive command that keeps a 0/1 flag, default 0, on the drafting settings.
 * Start shows the prompt with the resolved current value, Enter only reports it, and a typed 0, 1,
 * ON or OFF is stored and passed to Finish, which sets the last-run marker, reports and redraws.
 * Invalid stored values never surface, because ResolveEnabled falls back to 0 and EnsureDefaults
 * writes 0 back whenever the value is reported or finished. RunRibbonclose gives other code the
 * same store-and-finish path without prompting, returning Continue with an error message for
 * values other than 0 or 1.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CAD-style flag (0 = off, 1 = on), default 0, stored on DraftingSettings.
/// </summary>
public sealed class RibboncloseCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "RIBBONCLOSE";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveEnabled(ctx.Settings);
        // The default shown in angle brackets is the resolved value, so a stored 7 appears as 0.
        Prompt = $"RIBBONCLOSE (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Blank or whitespace-only input behaves like Enter and reports without changing anything.
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        if (!TryParseInput(t, out int value) || !IsValidEnabled(value))
        {
            ctx.Msg("RIBBONCLOSE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }
        // Stored only after both parsing and range checks pass; rejected input leaves the setting
        // untouched.
        ctx.Settings.RibboncloseEnabled = value;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("RIBBONCLOSE: đã hủy.");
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
        // The last-run marker is set on every successful finish, including when the value did not
        // change.
        ctx.Settings.RibboncloseLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunRibbonclose(CommandContext ctx)
        => RunRibbonclose(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunRibbonclose(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("RIBBONCLOSE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }
        ctx.Settings.RibboncloseEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Repairs in place, so a later direct read of RibboncloseEnabled sees 0 rather than the
        // invalid value.
        if (!IsValidEnabled(settings.RibboncloseEnabled)) settings.RibboncloseEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
        => IsValidEnabled(settings.RibboncloseEnabled) ? settings.RibboncloseEnabled : DefaultEnabled;

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var t = input.Trim();
        // ON and OFF are case-insensitive keywords; "1" and "0" are matched literally before
        // number parsing.
        if (t.Equals("ON", StringComparison.OrdinalIgnoreCase) || t == "1") { enabled = 1; return true; }
        if (t.Equals("OFF", StringComparison.OrdinalIgnoreCase) || t == "0") { enabled = 0; return true; }
        // Any other integer text is parsed and then range-checked, so "+1" becomes 1 while "-1" is
        // rejected.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled) &&
            !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
            return false;
        return IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// ResolveEnabled is evaluated twice, once for the digit and once for the on/off label.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"RIBBONCLOSE hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.RibboncloseLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"RIBBONCLOSE = {ResolveEnabled(settings)}.";
}
