using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMADEC — number of decimal places for angular dimension text in the active GalbeLix
/// dimension style. <c>-1</c> denotes follow DIMDEC.
/// </summary>
public sealed class DimAdecCommand : CadCommandBase
{
    public const int DefaultDimAdec = 0;

    public override string Name => "DIMADEC";

    public override void Start(CommandContext ctx)
    {
        // The stored value is shown as is, with no range check or default.
        var cur = ctx.Settings.DimAdec;
        Prompt = "DIMADEC (số chữ số thập phân góc -1=follow DIMDEC, 0–8):";
        ctx.Msg("DIMADEC hiện tại: " + FormatDimAdec(cur));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        // Blank input keeps the prompt open rather than completing.
        if (trimmed.Length == 0)
            return CommandResult.Continue;

        if (!TryParseDimAdec(trimmed, out var adec))
        {
            ctx.Msg("DIMADEC: nhập số nguyên (-1 hoặc 0–8).");
            return CommandResult.Continue;
        }

        // Parsing accepts any int, so range is checked separately and gets its own message.
        if (!IsValidDimAdec(adec))
        {
            ctx.Msg("DIMADEC: giá trị phải từ -1 đến 8.");
            return CommandResult.Continue;
        }

        // Persist on the session (for status/redraw) AND write through to the active
        // dimension style so dimension entities created afterwards honour the new precision.
        ctx.Settings.DimAdec = adec;
        // The style parameter is written after the session value, so both hold the same number; -1
        // is passed as the string "-1".
        DimStyleCommand.SetParameter("AD", adec.ToString(CultureInfo.InvariantCulture), ctx);
        ctx.Msg("DIMADEC: " + FormatDimAdec(adec) + " — đã đặt cho kiểu kích thước hiện hành.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Enter completes with no change.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidDimAdec(int adec) => adec >= -1 && adec <= 8;

    public static bool TryParseDimAdec(string input, out int adec)
    {
        adec = 0;
        // The second attempt uses the current culture with default integer styles.
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out adec)
            || int.TryParse(input, out adec);
    }

    /// <summary>
    /// -1 is labelled as following DIMDEC; other values print as plain numbers.
    /// </summary>
    public static string FormatDimAdec(int adec)
        => adec == -1 ? "-1 (follow DIMDEC)" : adec.ToString(CultureInfo.InvariantCulture);
}
