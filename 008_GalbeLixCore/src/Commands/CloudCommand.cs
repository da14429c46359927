/*
 * Keeps the CLOUD on/off switch as 0 or 1 in DraftingSettings.CloudEnabled and lets the user read
 * or change it at the command line. Start shows the resolved value as the prompt default. Typed
 * input is parsed by TryParseInput and, when it gives 0 or 1, is stored and passed to Finish,
 * while Enter or blank input only reports. Finish and ReportCurrent both write DefaultEnabled back
 * if the stored value is invalid; Finish also sets CloudLastRun and asks for a redraw. The static
 * RunCloud overloads apply a value through the same checks without a prompt.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>CLOUD — revision cloud toggle 0–1 (GALBELIX_COMMAND_MAP row 2464).</summary>
public sealed class CloudCommand : CadCommandBase
{
    public override string Name => "CLOUD";

    /// <summary>
    /// Off; used whenever CloudEnabled holds something other than 0 or 1.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override void Start(CommandContext ctx)
    {
        int current = ResolveEnabled(ctx.Settings);
        Prompt = $"CLOUD (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null or whitespace-only input is treated like Enter, reporting without changing
        // anything.
        string trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        if (!TryParseInput(trimmed, out int enabled) || !IsValidEnabled(enabled))
        {
            // Continue keeps the prompt open for another try after a rejected entry such as "yes".
            ctx.Msg("CLOUD: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.CloudEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CLOUD: đã hủy.");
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
        ctx.Settings.CloudLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunCloud(CommandContext ctx) =>
        RunCloud(ResolveEnabled(ctx.Settings), ctx);

    /// <summary>
    /// This validation covers direct callers, which skip parsing. An out-of-range value returns
    /// Continue and leaves CloudEnabled untouched.
    /// </summary>
    public static CommandResult RunCloud(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("CLOUD: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.CloudEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.CloudEnabled))
            settings.CloudEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.CloudEnabled))
            return DefaultEnabled;
        return settings.CloudEnabled;
    }

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = 0;

        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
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

        // Reached only when the text is neither a keyword nor a bare digit; "01" parses to 1 and
        // is accepted, while "5" parses and is rejected.
        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled) ||
            int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
        {
            return IsValidEnabled(enabled);
        }

        return false;
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture)
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        int enabled = ResolveEnabled(settings);
        // Built from ResolveEnabled, so the status never shows an invalid stored number, even
        // before EnsureDefaults runs.
        return
            $"CLOUD hiện tại: enabled={enabled} " +
            $"({(enabled == 1 ? "on" : "off")}), lastRun={(settings.CloudLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int enabled = ResolveEnabled(settings);
        return $"CLOUD = {enabled}.";
    }
}
