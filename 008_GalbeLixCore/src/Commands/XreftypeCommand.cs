/*
 * Handles the XREFTYPE command, a two-way choice stored as 0 or 1 in
 * DraftingSettings.XreftypeEnabled and labelled attach or overlay. TryParseInput turns
 * ATTACH/OVERLAY words or numbers into 0 or 1. A valid value is stored, and Finish then sets
 * XreftypeLastRun, prints the value with its label and asks for a redraw. Empty input only reports
 * the status, and the static Run overloads reuse the same check, store and finish path.
 */
namespace GalbeLix.Core.Commands;

using System.Globalization;
using GalbeLix.Core.Drafting;

/// <summary>
/// XREFTYPE nhap-only: 0/1 or ATTACH/OVERLAY; khong persist Drawing.
/// </summary>
public sealed class XreftypeCommand : CadCommandBase
{
    /// <summary>
    /// 0, the attach mode. It is also used for any stored value other than 0 or 1.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "XREFTYPE";

    public override void Start(CommandContext ctx)
    {
        int def = ResolveEnabled(ctx.Settings);
        Prompt = $"XREFTYPE (0=attach, 1=overlay, ATTACH/OVERLAY) <{def}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // Text such as 'bind' or '2' is rejected here, and the command returns Continue without
        // touching the setting.
        if (!TryParseInput(raw, out int enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("XREFTYPE: dùng 0, 1, ATTACH, hoặc OVERLAY.");
            return CommandResult.Continue;
        }

        ctx.Settings.XreftypeEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("XREFTYPE: đã hủy.");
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
        ctx.Settings.XreftypeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunXreftype(CommandContext ctx)
        => RunXreftype(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunXreftype(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("XREFTYPE: dùng 0, 1, ATTACH, hoặc OVERLAY.");
            return CommandResult.Continue;
        }

        ctx.Settings.XreftypeEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.XreftypeEnabled))
            settings.XreftypeEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
        => IsValidEnabled(settings.XreftypeEnabled)
            ? settings.XreftypeEnabled
            : DefaultEnabled;

    /// <summary>
    /// Checks the OVERLAY and ATTACH words case-insensitively and '1'/'0' exactly, then falls back
    /// to integer parsing in the invariant and current cultures. 'overlay' gives 1 and '+0' gives
    /// 0, while '5' parses but returns false.
    /// </summary>
    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string maybe = input.Trim();
        if (maybe.Equals("OVERLAY", StringComparison.OrdinalIgnoreCase) || maybe == "1")
        {
            enabled = 1;
            return true;
        }

        if (maybe.Equals("ATTACH", StringComparison.OrdinalIgnoreCase) || maybe == "0")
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
    /// Labels the two valid modes. Other values print as the bare invariant number.
    /// </summary>
    public static string FormatEnabled(int enabled)
        => enabled switch
        {
            0 => "0 (attach)",
            1 => "1 (overlay)",
            _ => enabled.ToString(CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// Any value other than 1 is labelled attach, which matches ResolveEnabled falling back to 0.
    /// </summary>
    public static string FormatModeLabel(int enabled)
        => enabled == 1 ? "overlay" : "attach";

    public static string FormatStatus(DraftingSettings settings)
        => $"XREFTYPE hiện tại: enabled={ResolveEnabled(settings)} "
            + $"({FormatModeLabel(ResolveEnabled(settings))}), "
            + $"lastRun={(settings.XreftypeLastRun ? "true" : "false")}";

    /// <summary>
    /// For example, a stored 1 prints 'XREFTYPE = 1 (overlay).' and a stored 9 resolves to
    /// 'XREFTYPE = 0 (attach).'
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"XREFTYPE = {ResolveEnabled(settings)} ({FormatModeLabel(ResolveEnabled(settings))}).";
}
