/*
 * Reads and sets the IndexCtl drafting setting, which is limited to 0–3. Typed text is parsed with
 * the invariant culture and then with the current culture, range-checked, stored, and followed by
 * a redraw; blank text keeps waiting, while Enter completes with nothing changed. FormatIndexCtl
 * labels each valid value for the prompt and for messages.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>INDEXCTL — đặt chế độ chỉ mục 0–3.</summary>
public sealed class IndexCtlCommand : CadCommandBase
{
    public override string Name => "INDEXCTL";

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.IndexCtl;
        Prompt = "INDEXCTL (0=none, 1=layer, 2=spatial, 3=both):";
        ctx.Msg($"INDEXCTL hiện tại: {FormatIndexCtl(current)}");
    }

    /// <inheritdoc />
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        if (string.IsNullOrEmpty(input))
            return CommandResult.Continue;

        // The current-culture parse is a fallback for text that the invariant parse rejects.
        if (!int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            && !int.TryParse(input, out value))
        {
            ctx.Msg("INDEXCTL: nhập số nguyên (0–3).");
            return CommandResult.Continue;
        }

        // Parsed values outside 0–3, such as -1 or 4, keep the prompt open.
        if (!IsValidIndexCtl(value))
        {
            ctx.Msg("INDEXCTL: giá trị phải từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.IndexCtl = value;
        ctx.Msg($"INDEXCTL: {FormatIndexCtl(value)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <inheritdoc />
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>Chỉ nhận đúng 0, 1, 2, 3.</summary>
    public static bool IsValidIndexCtl(int indexCtl) => indexCtl is >= 0 and <= 3;
    /// <summary>
    /// Values outside 0–3 are shown as the bare number, for example "7".
    /// </summary>
    public static string FormatIndexCtl(int indexCtl) => indexCtl switch
    {
        0 => "0 (none)",
        1 => "1 (layer)",
        2 => "2 (spatial)",
        3 => "3 (both)",
        _ => indexCtl.ToString(CultureInfo.InvariantCulture)
    };
}
