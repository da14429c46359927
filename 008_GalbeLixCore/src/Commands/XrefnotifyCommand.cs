/*
 * Handles the XREFNOTIFY command, an on/off switch stored as 0 or 1 in
 * DraftingSettings.XrefnotifyEnabled. TryParseInput turns typed text into 0 or 1 and accepts
 * ON/OFF words as well as numbers. A valid value is stored, and Finish then sets
 * XrefnotifyLastRun, prints the value and asks for a redraw. Empty input only reports the status,
 * and the static Run overloads reuse the same check, store and finish path.
 */
namespace GalbeLix.Core.Commands;

using System.Globalization;
using GalbeLix.Core.Drafting;

/// <summary>
/// XREFNOTIFY nhap-only: 0/1 hoac ON/OFF; khong persist Drawing.
/// </summary>
public sealed class XrefnotifyCommand : CadCommandBase
{
    /// <summary>
    /// Off. This is also what any out-of-range stored value resolves to, so a stored 7 reads back
    /// as 0.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "XREFNOTIFY";

    public override void Start(CommandContext ctx)
    {
        int def = ResolveEnabled(ctx.Settings);
        Prompt = $"XREFNOTIFY (0=off, 1=on, ON/OFF) <{def}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // Input such as 'yes' or '2' fails here and leaves the setting untouched.
        if (!TryParseInput(raw, out int enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("XREFNOTIFY: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.XrefnotifyEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("XREFNOTIFY: đã hủy.");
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
        ctx.Settings.XrefnotifyLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunXrefnotify(CommandContext ctx)
        => RunXrefnotify(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunXrefnotify(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("XREFNOTIFY: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.XrefnotifyEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.XrefnotifyEnabled))
            settings.XrefnotifyEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
        => IsValidEnabled(settings.XrefnotifyEnabled)
            ? settings.XrefnotifyEnabled
            : DefaultEnabled;

    /// <summary>
    /// Matches the words case-insensitively and the digits exactly before any numeric parse, so
    /// 'on' and 'On' give 1 and 'OFF' gives 0. Other text is parsed in the invariant culture, then
    /// the current one. '01' or '+1' still yields 1, while '2' parses but returns false with
    /// enabled left at 2.
    /// </summary>
    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string maybe = input.Trim();
        if (maybe.Equals("ON", StringComparison.OrdinalIgnoreCase) || maybe == "1")
        {
            enabled = 1;
            return true;
        }

        if (maybe.Equals("OFF", StringComparison.OrdinalIgnoreCase) || maybe == "0")
        {
            enabled = 0;
            return true;
        }

        if (!int.TryParse(maybe, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            && !int.TryParse(maybe, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
        {
            return false;
        }

        return IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled)
        => enabled is 0 or 1;

    /// <summary>
    /// Labels 0 and 1. Any other value, such as 5, prints as the bare invariant number '5'.
    /// </summary>
    public static string FormatEnabled(int enabled)
        => enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// The number and the on/off label both come from ResolveEnabled on the same settings, so they
    /// agree. An invalid stored value shows as 0 (off).
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"XREFNOTIFY hiện tại: enabled={ResolveEnabled(settings)} "
            + $"({(ResolveEnabled(settings) == 1 ? "on" : "off")}), "
            + $"lastRun={(settings.XrefnotifyLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"XREFNOTIFY = {ResolveEnabled(settings)}.";
}
