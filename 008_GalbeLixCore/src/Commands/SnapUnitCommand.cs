/*
 * Sets the horizontal and vertical snap spacing kept in ctx.Settings. The values come either from
 * a picked point, whose X and Y become the two spacings, or from typed text. Text is tried first
 * as an "x,y" pair and then as one number used for both axes. Every path ends in SetSnapUnit,
 * which checks, stores, echoes and redraws. Start only prompts and shows the current values, and
 * Enter ends the command with nothing changed.
 */
using System.Globalization;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

public sealed class SnapUnitCommand : CadCommandBase
{
    public override string Name => "SNAPUNIT";

    public override void Start(CommandContext ctx)
    {
        Prompt = "SNAPUNIT (khoảng cách snap X,Y) hoặc giá trị chung:";
        EchoCurrent(ctx);
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // The picked point is read as two spacings, not as a location. For example, (2, 0.5) sets
        // X=2 and Y=0.5, and a point with any coordinate ≤ 0 is rejected while the command keeps
        // waiting.
        return SetSnapUnit(point.X, point.Y, ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return CommandResult.Continue;
        }

        // The pair form is tried before the single-number form, so "1,5" gives X=1 and Y=5, not
        // 1.5 under a comma-decimal culture.
        if (TryParseSnapUnit(trimmed, out var unitX, out var unitY))
        {
            return SetSnapUnit(unitX, unitY, ctx);
        }

        if (TryParseDouble(trimmed, out var unit))
        {
            return SetSnapUnit(unit, unit, ctx);
        }

        ctx.Msg("SNAPUNIT: nhập x,y hoặc một số dương cho cả hai trục.");
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return CommandResult.Completed;
    }

    public static void EchoCurrent(CommandContext ctx)
    {
        ctx.Msg(FormatSnapUnit("SNAPUNIT hiện tại", ctx.Settings.SnapUnitX, ctx.Settings.SnapUnitY));
    }

    public static CommandResult SetSnapUnit(double unitX, double unitY, CommandContext ctx)
    {
        // Both axes must pass before either is written, so a bad Y leaves X unchanged too. NaN
        // fails the > 0 test.
        if (!IsValidSnapUnit(unitX) || !IsValidSnapUnit(unitY))
        {
            ctx.Msg("SNAPUNIT: khoảng cách phải là số dương.");
            return CommandResult.Continue;
        }

        ctx.Settings.SnapUnitX = unitX;
        ctx.Settings.SnapUnitY = unitY;
        ctx.Msg(FormatSnapUnit("SNAPUNIT", unitX, unitY));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static string FormatSnapUnit(string label, double unitX, double unitY)
    {
        return $"{label}: X = {unitX:0.###}  Y = {unitY:0.###}";
    }

    public static bool IsValidSnapUnit(double value)
    {
        return value > 0;
    }

    public static bool TryParseSnapUnit(string input, out double unitX, out double unitY)
    {
        unitX = 0;
        unitY = 0;
        var comma = input.IndexOf(',');
        if (comma < 0)
        {
            return false;
        }

        var xText = input[..comma].Trim();
        var yText = input[(comma + 1)..].Trim();
        // Only the first comma splits the text, so for "1,2,3" the whole "2,3" goes to
        // TryParseDouble for Y.
        return TryParseDouble(xText, out unitX) && TryParseDouble(yText, out unitY);
    }

    public static bool TryParseDouble(string input, out double value)
    {
        // The invariant culture is tried first so that "0.5" parses everywhere, and the current
        // culture is only a fallback for local number formats.
        return double.TryParse(input,
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out value)
               || double.TryParse(input,
                   NumberStyles.Float,
                   CultureInfo.CurrentCulture,
                   out value);
    }
}
