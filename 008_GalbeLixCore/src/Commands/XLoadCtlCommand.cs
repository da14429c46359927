/*
 * Shows and sets the XLOADCTL drawing setting, an integer limited to 0, 1 or 2. Start reports the
 * stored value. OnText parses and validates a typed number, then writes it to ctx.Settings and
 * redraws. OnEnter ends without changing anything, and the two static helpers hold the range rule
 * and the display text.
 */
using GalbeLix.Core.Commands;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>XLOADCTL — khóa nạp tham chiếu trong bản vẽ.</summary>
public sealed class XLoadCtlCommand : CadCommandBase
{
    public override string Name => "XLOADCTL";

    public override void Start(CommandContext ctx)
    {
        int so = ctx.Settings.XLoadCtl;
        Prompt = "XLOADCTL (0=disabled, 1=enabled, 2=enabled with copy):";
        ctx.Msg("XLOADCTL hiện tại: " + FormatXLoadCtl(so));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string raw = text.Trim();
        if (string.IsNullOrEmpty(raw))
            return CommandResult.Continue;

        // Parsing tries the invariant culture first and then the current culture. If both fail,
        // the command stays open for another entry.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int gia)
            && !int.TryParse(raw, out gia))
        {
            ctx.Msg("XLOADCTL: nhập số nguyên (0–2).");
            return CommandResult.Continue;
        }

        if (!IsValidXLoadCtl(gia))
        {
            ctx.Msg("XLOADCTL: giá trị phải từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.XLoadCtl = gia;
        ctx.Msg("XLOADCTL: " + FormatXLoadCtl(gia));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidXLoadCtl(int xLoadCtl) => xLoadCtl is >= 0 and <= 2;

    /// <summary>
    /// Values outside 0 to 2 fall back to the bare invariant number, so a stored 5 shows as "5".
    /// </summary>
    public static string FormatXLoadCtl(int xLoadCtl) =>
        xLoadCtl switch
        {
            0 => "0 (disabled)",
            1 => "1 (enabled)",
            2 => "2 (enabled with copy)",
            _ => xLoadCtl.ToString(CultureInfo.InvariantCulture),
        };
}
