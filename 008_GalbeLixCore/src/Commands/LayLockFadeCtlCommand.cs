/*
 * Reads and sets the percentage by which locked layers are faded, stored in
 * ctx.Settings.LayLockFadeCtl. Start shows the current value. OnText accepts a whole number from 0
 * to 90, stores it and redraws. Enter ends without changing anything.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LAYLOCKFADECTL — % làm mờ các layer khóa (0–90). Max 90%.
/// </summary>
public sealed class LayLockFadeCtlCommand : CadCommandBase
{
    public override string Name => "LAYLOCKFADECTL";

    public override void Start(CommandContext ctx)
    {
        int val = ctx.Settings.LayLockFadeCtl;
        Prompt = "LAYLOCKFADECTL (0–90, % làm mờ layer khóa):";
        ctx.Msg($"LAYLOCKFADECTL hiện tại: {FormatLayLockFadeCtl(val)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = text.Trim();
        // Blank text keeps waiting instead of completing, unlike Enter.
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        // Invariant-culture digits are tried first, then the current culture's parsing as a second
        // chance.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) &&
            !int.TryParse(trimmed, out parsed))
        {
            ctx.Msg("LAYLOCKFADECTL: nhập số nguyên (0–90).");
            return CommandResult.Continue;
        }

        if (!IsValidLayLockFadeCtl(parsed))
        {
            ctx.Msg("LAYLOCKFADECTL: giá trị phải từ 0 đến 90.");
            return CommandResult.Continue;
        }

        ctx.Settings.LayLockFadeCtl = parsed;
        ctx.Msg($"LAYLOCKFADECTL: {FormatLayLockFadeCtl(parsed)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        CommandResult.Completed;

    public static bool IsValidLayLockFadeCtl(int layLockFadeCtl) =>
        layLockFadeCtl is >= 0 and <= 90;

    /// <summary>
    /// Only the two ends get a label, for example 0 gives "0 (no fade)", 90 gives "90 (maximum
    /// fade)" and 45 gives "45%".
    /// </summary>
    public static string FormatLayLockFadeCtl(int layLockFadeCtl) => layLockFadeCtl switch
    {
        0 => "0 (no fade)",
        90 => "90 (maximum fade)",
        _ => $"{layLockFadeCtl.ToString(CultureInfo.InvariantCulture)}%",
    };
}
