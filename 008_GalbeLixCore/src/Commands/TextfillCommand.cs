/*
 * Reads and writes an on/off setting, TextfillEnabled, on the shared drafting settings, either
 * interactively or through the static Run overloads. Typed input is parsed by TryParseInput. A
 * valid value is stored, and Finish then marks TextfillLastRun, prints the recorded value and
 * redraws. Enter or empty input only reports the current state. Stored values other than 0 or 1
 * are read as DefaultEnabled and are overwritten with it whenever EnsureDefaults runs.
 */
namespace GalbeLix.Core.Commands;

/// <summary>
/// TEXTFILL — Legacy 3.6 textfill (0/1).
/// </summary>
public sealed class TextfillCommand : CadCommandBase
{
    /// <summary>
    /// Fallback used whenever the stored value is neither 0 nor 1.
    /// </summary>
    public const int DefaultEnabled = 1;

    public override string Name => "TEXTFILL";

    public override void Start(CommandContext ctx)
    {
        // ResolveEnabled only reads; an invalid stored value is not corrected until ReportCurrent
        // or Finish calls EnsureDefaults.
        int current = ResolveEnabled(ctx.Settings);
        Prompt = $"TEXTFILL (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // Invalid input keeps the command open with Continue so the user can type again.
        if (!TryParseInput(raw, out int enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("TEXTFILL: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.TextfillEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TEXTFILL: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Writes the default back if the stored value is invalid, so reporting alone can change
        // settings.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Set on every successful write, even when the value did not change.
        ctx.Settings.TextfillLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Script: <c>(setq textfill &amp;#40;option&amp;#41; ...)</c></summary>
    public static CommandResult RunTextfill(CommandContext ctx)
        => RunTextfill(ResolveEnabled(ctx.Settings), ctx);

    /// <summary>
    /// Script entry taking an explicit value; an invalid value is reported and returns Continue
    /// rather than Cancelled. The context-only overload feeds it the resolved current value, so
    /// calling that overload rewrites the value and marks a run.
    /// </summary>
    public static CommandResult RunTextfill(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("TEXTFILL: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.TextfillEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.TextfillEnabled))
            settings.TextfillEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(Drafting.DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.TextfillEnabled))
            return DefaultEnabled;
        return settings.TextfillEnabled;
    }

    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string raw = input.Trim();
        // The word forms are matched case-insensitively, and the digit forms are matched exactly
        // before general integer parsing.
        if (raw.Equals("ON", StringComparison.OrdinalIgnoreCase) || raw == "1")
        {
            enabled = 1;
            return true;
        }

        if (raw.Equals("OFF", StringComparison.OrdinalIgnoreCase) || raw == "0")
        {
            enabled = 0;
            return true;
        }

        // This fallback accepts other integer spellings such as "+1" or "01", trying the invariant
        // culture first and then the current culture, but only 0 or 1 pass.
        return (int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out enabled)
            || int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out enabled))
            && IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// Values other than 0 and 1 fall through to their invariant-culture number.
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(System.Globalization.CultureInfo.InvariantCulture)
    };

    public static string FormatStatus(Drafting.DraftingSettings settings)
    {
        int enabled = ResolveEnabled(settings);
        // Shows the resolved value, so an invalid stored value appears as 1 (on).
        return $"TEXTFILL hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), " +
               $"lastRun={(settings.TextfillLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(Drafting.DraftingSettings settings)
    {
        int enabled = ResolveEnabled(settings);
        return $"TEXTFILL = {enabled} (có nơi khác đọc).";
    }
}
