/*
 * Keeps the selection-preview setting as an integer flag, 0 off and 1 on, and marks it last-run
 * whenever a value is accepted. Typed replies go through TryParseInput and IsValidEnabled, are
 * stored in the settings, and are handed to Finish. The static RunSelectionpreview overloads apply
 * a value the same way without the prompt. ResolveEnabled reads the flag and returns
 * DefaultEnabled for anything but 0 or 1 without writing it. EnsureDefaults writes that default
 * back, and ReportCurrent and Finish call it before printing.
 */
using GalbeLix.Core;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SELECTIONPREVIEW — hiện xem trước pickbox khi rê chuột (AutoCAD gs_selectionpreview, 0/1).
/// ARCH-911. Quyết định: ARCH-915.
/// </summary>
public sealed class SelectionpreviewCommand : CadCommandBase
{
    public override string Name => "SELECTIONPREVIEW";

    /// <summary>
    /// Off by default. A stored 3 is displayed as 0 by ResolveEnabled and replaced with 0 by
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
        // Null or blank replies report the current value and complete instead of re-prompting.
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Bad input prints usage and returns Continue, so the prompt stays open and the settings
        // are untouched.
        if (!TryParseInput(input, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg($"{Name}: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.SelectionpreviewEnabled = enabled;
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
        // The last-run flag is raised only after a validated value is stored, never by a plain
        // report.
        ctx.Settings.SelectionpreviewLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Reapplying the resolved flag repairs an invalid stored value to DefaultEnabled and marks the
    /// setting last-run.
    /// </summary>
    public static CommandResult RunSelectionpreview(CommandContext ctx) =>
        RunSelectionpreview(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunSelectionpreview(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("SELECTIONPREVIEW: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.SelectionpreviewEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.SelectionpreviewEnabled))
            settings.SelectionpreviewEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings) =>
        IsValidEnabled(settings.SelectionpreviewEnabled)
            ? settings.SelectionpreviewEnabled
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

        // After ON/OFF, digits are tried with the invariant culture and then the current culture.
        // "+0" yields 0 and is accepted. "2" parses but fails IsValidEnabled, so the method
        // returns false with 2 in the out value.
        return (int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out enabled)
              || int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out enabled))
             && IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// Labels 0 and 1 and prints any other number bare, e.g. 1 becomes "1 (on)" and 4 becomes "4".
    /// </summary>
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
        return $"SELECTIONPREVIEW hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), lastRun={(settings.SelectionpreviewLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings) =>
        $"SELECTIONPREVIEW = {ResolveEnabled(settings)}.";
}
