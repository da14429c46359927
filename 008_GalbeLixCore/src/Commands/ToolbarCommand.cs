/*
 * Reads or sets the ToolbarEnabled flag (0 or 1) in DraftingSettings. Typed input goes through
 * TryParseInput and then Finish, which repairs the stored value, marks ToolbarLastRun and redraws.
 * Blank input or Enter only reports the current state. The static RunToolbar overloads reach the
 * same Finish path without prompting. Reads use ResolveEnabled, which maps any stored value other
 * than 0 or 1 to DefaultEnabled without writing it. EnsureDefaults is the step that writes that
 * default back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class ToolbarCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "TOOLBAR";

    public override void Start(CommandContext ctx)
    {
        // With a stored value of 5, the prompt default shows <0>, not 5.
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"TOOLBAR (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        // Both checks reject "2". It parses as an integer, but TryParseInput itself returns false
        // because the value is out of range.
        if (!TryParseInput(trimmed, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("TOOLBAR: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.ToolbarEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TOOLBAR: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Repairs an invalid stored value before reporting, so even a report-only run writes
        // DefaultEnabled back.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Set on every completed change, whether it comes from OnText or from RunToolbar.
        ctx.Settings.ToolbarLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunToolbar(CommandContext ctx) =>
        RunToolbar(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunToolbar(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("TOOLBAR: dùng 0, 1, ON, hoặc OFF.");
            // An invalid value returns Continue, not Cancelled or Completed, and leaves the
            // settings untouched.
            return CommandResult.Continue;
        }

        ctx.Settings.ToolbarEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.ToolbarEnabled))
            settings.ToolbarEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.ToolbarEnabled))
            return DefaultEnabled;
        return settings.ToolbarEnabled;
    }

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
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
        var last = settings.ToolbarLastRun ? "true" : "false";
        // For enabled=1 with lastRun unset, this yields "TOOLBAR hiện tại: enabled=1 (on),
        // lastRun=false".
        return $"TOOLBAR hiện tại: enabled={n} ({(n == 1 ? "on" : "off")}), lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var n = ResolveEnabled(settings);
        return $"TOOLBAR = {n} (chưa mở Toolbar).";
    }
}
