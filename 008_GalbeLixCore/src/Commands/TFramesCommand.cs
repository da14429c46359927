/*
 * Stores a display/plot mode from 0 to 2 and writes it to four frame settings at once. Typed text
 * goes through TryParseInput and an empty Enter goes through CycleFrame. Both paths end in
 * ApplyFrame, which validates, stores, reports and redraws. Only Settings.Frame is read as the
 * current mode, so it alone drives toggling, even if the other three settings hold different
 * values.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TFRAMES — bộ cờ hiển thị/plot khung trong title block và hình thu nhỏ.
///
/// <c>0</c> ẩn, <c>1</c> hiển thị + plot, <c>2</c>
/// hiển thị nhưng không plot.
/// Commit khi **Enter** trống: xoay vòng <c>0 → 1 → 2 → 0</c>. Áp <see cref="DraftingSettings.Frame"/>,
/// <see cref="DraftingSettings.WipeoutFrame"/>, <see cref="DraftingSettings.ImageFrame"/>,
/// <see cref="DraftingSettings.XClipFrame"/> cùng một giá trị.
/// </summary>
public sealed class TFramesCommand : CadCommandBase
{
    public override string Name => "TFRAMES";

    public override void Start(CommandContext ctx)
    {
        int current = ctx.Settings.Frame;
        Prompt = "TFRAMES [ON/OFF/TOGGLE hoặc 0/1/2] <TOGGLE>:";
        ctx.Msg("TFRAMES hiện tại: " + FormatTFrames(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = text.Trim();
        // Whitespace-only text keeps the command waiting. It does not cycle the mode the way
        // OnEnter does.
        if (t.Length == 0) return CommandResult.Continue;

        if (!TryParseInput(t, ctx.Settings.Frame, out int next)) {
            ctx.Msg("TFRAMES: dùng ON, OFF, TOGGLE, hoặc 0/1/2.");
            return CommandResult.Continue;
        }
        return ApplyFrame(next, ctx);
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ApplyFrame(CycleFrame(ctx.Settings.Frame), ctx);

    /// <summary>
    /// OnText and OnEnter both call this. A rejected value returns Continue, so the prompt stays
    /// open and no setting is touched.
    /// </summary>
    public static CommandResult ApplyFrame(int frame, CommandContext ctx)
    {
        if (!IsValidTFrames(frame)) {
            ctx.Msg("TFRAMES: giá trị phải từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.Frame = frame;
        ctx.Settings.WipeoutFrame = frame;
        ctx.Settings.ImageFrame = frame;
        ctx.Settings.XClipFrame = frame;
        ctx.Msg("TFRAMES: " + FormatTFrames(frame));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>0 → 1 → 2 → 0; giá trị khác về 0.</summary>
    public static int CycleFrame(int current) => current switch {
        0 => 1,
        1 => 2,
        2 => 0,
        _ => 0,
    };

    public static bool TryParseInput(string input, int current, out int frame)
    {
        // frame starts as current so the keyword branches have a defined value. A failed number
        // parse leaves it at 0 while the method returns false.
        frame = current;
        if (input.Length == 0) return false;

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase)) {
            frame = 1;
            return true;
        }
        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase)) {
            frame = 0;
            return true;
        }
        if (input.Equals("TOGGLE", StringComparison.OrdinalIgnoreCase)) {
            // TOGGLE uses the same cycle as Enter: a current value of 2 gives 0, and an
            // out-of-range current value such as 7 also gives 0.
            frame = CycleFrame(current);
            return true;
        }

        // Invariant digits are tried first, then the current culture. A number that parses but
        // lies outside 0 to 2, such as 5, returns false.
        return (int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out frame)
                || int.TryParse(input, out frame))
               && IsValidTFrames(frame);
    }

    public static bool IsValidTFrames(int frame) => frame is >= 0 and <= 2;

    /// <summary>
    /// Only 0 to 3 get a label; any other value prints as its plain invariant number.
    /// </summary>
    public static string FormatTFrames(int frame) => frame switch {
        0 => "0 (ẩn tất cả khung)",
        1 => "1 (hiển thị và plot)",
        2 => "2 (hiển thị không plot)",
        3 => "3 (tùy chỉnh riêng)",
        _ => frame.ToString(CultureInfo.InvariantCulture),
    };
}
