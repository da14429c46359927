/*
 * Turns the ToolpalettesEnabled setting on or off, with 0 as the default. OnText accepts ON, OFF,
 * 0 or 1, with the words matched case-insensitively, and stores the result before Finish. Finish
 * repairs any invalid stored value, sets ToolpalettesLastRun, reports and redraws. Enter or blank
 * text report the current state through ReportCurrent. The RunToolpalettes overloads share Finish.
 * ResolveEnabled is the read-only view that treats an invalid stored value as 0.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class ToolpalettesCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "TOOLPALETTES";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        // A stored value such as -1 is shown here as <0>, since ResolveEnabled does not save the
        // default.
        Prompt = $"TOOLPALETTES (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        // On a rejected entry the command keeps prompting and nothing is written.
        if (!TryParseInput(trimmed, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("TOOLPALETTES: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.ToolpalettesEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        // The message is written before the base handler runs.
        ctx.Msg("TOOLPALETTES: đã hủy.");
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
        // Marks that the command completed, whether the flag is 0 or 1.
        ctx.Settings.ToolpalettesLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunToolpalettes(CommandContext ctx) =>
        RunToolpalettes(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunToolpalettes(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("TOOLPALETTES: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.ToolpalettesEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.ToolpalettesEnabled))
            settings.ToolpalettesEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.ToolpalettesEnabled))
            return DefaultEnabled;
        return settings.ToolpalettesEnabled;
    }

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // "on", "On" and "ON" all match. Digits are compared exactly, so " 1" only matches because
        // of the Trim above.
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

        // A numeric string outside 0 and 1, such as "5", parses but fails IsValidEnabled, so the
        // method returns false.
        return (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
                || int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
               && IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture),
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        var n = ResolveEnabled(settings);
        var last = settings.ToolpalettesLastRun ? "true" : "false";
        return $"TOOLPALETTES hiện tại: enabled={n} ({(n == 1 ? "on" : "off")}), lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var n = ResolveEnabled(settings);
        // With enabled=1, the recorded message is "TOOLPALETTES = 1 (chưa mở Tool Palettes UI).".
        return $"TOOLPALETTES = {n} (chưa mở Tool Palettes UI).";
    }
}
