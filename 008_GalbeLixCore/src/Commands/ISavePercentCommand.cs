/*
 * Prompts for ISavePercent, an integer threshold from 0 to 100, and parses the typed text.
 * Non-numbers and out-of-range values get a message and keep the command open, while a valid value
 * is stored, echoed through FormatISavePercent and followed by a redraw.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD ISAVEPERCENT — incremental save when wasted space exceeds percentage (0–100).
/// </summary>
public sealed class ISavePercentCommand : CadCommandBase
{
    public override string Name => "ISAVEPERCENT";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.ISavePercent;
        Prompt = "ISAVEPERCENT (0–100, ngưỡng lưu tăng dần %):";
        ctx.Msg("ISAVEPERCENT hiện tại: " + FormatISavePercent(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = text.Trim();
        // Empty text keeps prompting; Enter alone completes with the setting untouched.
        if (t.Length == 0)
            return CommandResult.Continue;

        // The invariant culture is tried first, then the current culture through the plain
        // TryParse overload, so a number written with local sign conventions is still accepted.
        if (!int.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var value) &&
            !int.TryParse(t, out value))
        {
            ctx.Msg("ISAVEPERCENT: nhập số nguyên (0–100).");
            return CommandResult.Continue;
        }

        if (!IsValidISavePercent(value))
        {
            ctx.Msg("ISAVEPERCENT: giá trị phải từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.ISavePercent = value;
        ctx.Msg("ISAVEPERCENT: " + FormatISavePercent(value));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidISavePercent(int iSavePercent) => iSavePercent is >= 0 and <= 100;

    /// <summary>
    /// Only the two end values get a word label; for example 35 prints "35%".
    /// </summary>
    public static string FormatISavePercent(int iSavePercent) => iSavePercent switch
    {
        0 => "0 (full save only)",
        100 => "100 (incremental only)",
        _ => iSavePercent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%",
    };
}
