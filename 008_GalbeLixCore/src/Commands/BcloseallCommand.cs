/*
 * Reads and sets the BcloseallEnabled setting, which accepts only 0 or 1. Start shows the current
 * status. Enter reports it and completes. Text accepted by TryParseInput is stored and then goes
 * through Finish, which sets BcloseallLastRun and prints the recorded value. ResolveEnabled reads
 * any out-of-range stored value as DefaultEnabled, and EnsureDefaults writes that default back.
 * The RunBcloseall overloads do the same work without prompting.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// BCLOSEALL — set tạm mặc định khi đóng editor khối (tương đương <see cref="DraftingSettings.BcloseallEnabled"/>).
/// </summary>
public sealed class BcloseallCommand : CadCommandBase
{
    /// <summary>
    /// Means off. It stands in for any invalid stored value and is the first value TryParseInput
    /// assigns.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "BCLOSEALL";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveEnabled(ctx.Settings);
        Prompt = $"BCLOSEALL (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // A number such as 2 is rejected here and keeps the prompt open.
        if (!TryParseInput(input, out int enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("BCLOSEALL: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.BcloseallEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BCLOSEALL: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Any invalid stored value is overwritten with 0 before the status prints.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set only by Finish, that is, after a value has been stored.
        ctx.Settings.BcloseallLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Run without prompting — read enabled from settings and complete.</summary>
    public static CommandResult RunBcloseall(CommandContext ctx)
    {
        // An invalid stored value resolves to 0, so this overload always completes.
        return RunBcloseall(ResolveEnabled(ctx.Settings), ctx);
    }

    public static CommandResult RunBcloseall(int enabled, CommandContext ctx)
    {
        // An invalid value returns Continue and leaves the settings unchanged.
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("BCLOSEALL: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.BcloseallEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.BcloseallEnabled))
            settings.BcloseallEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.BcloseallEnabled))
            return DefaultEnabled;

        return settings.BcloseallEnabled;
    }

    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // Words are matched case-insensitively. The digits must match exactly after trimming, so "
        // on " gives 1.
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

        // Integer parsing also accepts forms such as "+1" or "01", but only 0 or 1 succeed. If it
        // returns false, enabled may still hold the parsed number; for example, "5" leaves 5.
        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled) &&
            IsValidEnabled(enabled))
            return true;

        // The current-culture parse is tried only after the invariant parse fails to yield 0 or 1.
        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled) &&
            IsValidEnabled(enabled))
            return true;

        return false;
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    public static string FormatEnabled(int enabled)
    {
        // Values other than 0 and 1 print as the bare number.
        return enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture),
        };
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        // Because ResolveEnabled is used, an invalid stored value shows as "0 (off)" here, not its
        // raw number.
        return
            $"BCLOSEALL hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), " +
            $"lastRun={(settings.BcloseallLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        // Prints the resolved value, so it reads 0 or 1 even if the stored value is invalid.
        return $"BCLOSEALL = {ResolveEnabled(settings)}.";
    }
}
