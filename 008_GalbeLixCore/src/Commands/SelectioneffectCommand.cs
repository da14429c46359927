/*
 * Keeps the selection-effect setting as an integer flag, 0 for off and 1 for on, and marks it
 * last-run whenever a value is accepted. Typed replies pass through TryParseInput and
 * IsValidEnabled before being stored and handed to Finish. The static RunSelectioneffect overloads
 * apply a value by the same route without the prompt. ResolveEnabled substitutes DefaultEnabled
 * for anything but 0 or 1 without writing it, while EnsureDefaults writes that default back.
 * ReportCurrent and Finish both call EnsureDefaults before printing.
 */
using GalbeLix.Core;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SELECTIONEFFECT — hiệu ứng sáng selection (AutoCAD gs_selectioneffect, 0/1).
/// ARCH-919. Quyết định: ARCH-915.
/// </summary>
public sealed class SelectioneffectCommand : CadCommandBase
{
    public override string Name => "SELECTIONEFFECT";

    /// <summary>
    /// Off by default. A stored value such as 2 or -1 is read as 0 and reset to 0 by
    /// EnsureDefaults.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"{Name} (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        // Blank or null input reports the current value and completes rather than re-prompting.
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Both checks must pass. Otherwise usage is printed and Continue keeps the prompt open for
        // another try.
        if (!TryParseInput(input, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg($"{Name}: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.SelectioneffectEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg($"{Name}: đã hủy.");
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
        // Raised only after the value has been validated and stored, so a report alone never sets
        // it.
        ctx.Settings.SelectioneffectLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Reapplying the resolved value normalises an invalid stored flag to DefaultEnabled and marks
    /// the setting last-run.
    /// </summary>
    public static CommandResult RunSelectioneffect(CommandContext ctx) =>
        RunSelectioneffect(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunSelectioneffect(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("SELECTIONEFFECT: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.SelectioneffectEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.SelectioneffectEnabled))
            settings.SelectioneffectEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings) =>
        IsValidEnabled(settings.SelectioneffectEnabled)
            ? settings.SelectioneffectEnabled
            : DefaultEnabled;

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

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

        // After the ON/OFF keywords, digits are tried with the invariant culture and then the
        // current culture. "+1" parses to 1 and is accepted. "5" parses but fails IsValidEnabled,
        // so the method returns false with 5 left in the out value.
        return (int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out enabled)
              || int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out enabled))
             && IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(System.Globalization.CultureInfo.InvariantCulture)
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        var enabled = ResolveEnabled(settings);
        // Any resolved value other than 1 is labelled off.
        return $"SELECTIONEFFECT hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), lastRun={(settings.SelectioneffectLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings) =>
        $"SELECTIONEFFECT = {ResolveEnabled(settings)}.";
}
