/*
 * Switches the ContentEnabled setting between 0 (off) and 1 (on), accepting ON/OFF as well as
 * numbers. OnText parses the entry through TryParseInput, stores a valid value and calls Finish,
 * which sets ContentLastRun and prints the recorded value. An empty entry only reports through
 * ReportCurrent. The static helpers repeat the same 0-or-1 rule for callers outside the prompt.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class ContentCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "CONTENT";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveEnabled(ctx.Settings);
        // The bracketed default is the resolved value, so an invalid stored value shows as 0.
        Prompt = $"CONTENT (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
        {
            return OnEnter(ctx);
        }
        // Input is rejected unless it parses and lands on 0 or 1; Continue keeps the prompt open
        // for another try.
        if (!TryParseInput(raw, out int enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("CONTENT: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }
        ctx.Settings.ContentEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CONTENT: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Normalizes an out-of-range stored value to 0 before printing; ContentLastRun is not
        // touched here.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ContentLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Stores the resolved current value again, which also sets ContentLastRun through Finish.
    /// </summary>
    public static CommandResult RunContent(CommandContext ctx)
        => RunContent(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunContent(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("CONTENT: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }
        ctx.Settings.ContentEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.ContentEnabled))
        {
            settings.ContentEnabled = DefaultEnabled;
        }
    }

    public static int ResolveEnabled(DraftingSettings settings)
        => IsValidEnabled(settings.ContentEnabled) ? settings.ContentEnabled : DefaultEnabled;

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }
        string raw = input.Trim();
        // Keywords match case-insensitively, so "on" and "Off" work; the literal "1" and "0" are
        // caught here before any numeric parse.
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
        // Other numeric forms fall through to integer parsing: "01" or "+1" give 1 and pass, while
        // "2" parses but fails the range check, so the method returns false with enabled left at
        // 2.
        if ((int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
             || int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
            && IsValidEnabled(enabled))
        {
            return true;
        }
        return false;
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// Values other than 0 and 1 are printed as plain invariant-culture numbers.
    /// </summary>
    public static string FormatEnabled(int enabled)
        => enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture)
        };

    public static string FormatStatus(DraftingSettings settings)
        => $"CONTENT hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.ContentLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"CONTENT = {ResolveEnabled(settings)} (chưa mở Content Explorer).";
}
