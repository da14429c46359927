/*
 * Sets the grid spacing on both axes from text typed at the GRIDUNIT prompt. OnText first tries
 * the two-value form "x,y"; only if that fails does it read the whole text as one number for both
 * axes. Either path ends in SetGridUnit, which checks that both values are positive, writes
 * GridUnitX and GridUnitY together, echoes and redraws. Invalid or non-positive input prints a
 * hint and returns Continue so the user can retry.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class GridUnitCommand : CadCommandBase
{
    public override string Name => "GRIDUNIT";

    public override void Start(CommandContext ctx)
    {
        Prompt = "GRIDUNIT (khoảng cách lưới X,Y) hoặc giá trị chung:";
        EchoCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return CommandResult.Continue;
        }

        // The comma form is tried before the single number, so "2,5" means X=2 and Y=5 rather than
        // a decimal-comma 2.5.
        if (TryParseGridUnit(trimmed, out var unitX, out var unitY))
        {
            return SetGridUnit(unitX, unitY, ctx);
        }

        if (TryParseDouble(trimmed, out var uniform))
        {
            return SetGridUnit(uniform, uniform, ctx);
        }

        ctx.Msg("GRIDUNIT: nhập x,y hoặc một số dương cho cả hai trục.");
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static void EchoCurrent(CommandContext ctx)
    {
        ctx.Msg(FormatGridUnit("GRIDUNIT hiện tại", ctx.Settings.GridUnitX, ctx.Settings.GridUnitY));
    }

    public static CommandResult SetGridUnit(double unitX, double unitY, CommandContext ctx)
    {
        // Both axes are checked before either is written, so a rejected pair such as 3,-1 leaves
        // the old spacing untouched.
        if (!IsValidGridUnit(unitX) || !IsValidGridUnit(unitY))
        {
            ctx.Msg("GRIDUNIT: khoảng cách phải là số dương.");
            return CommandResult.Continue;
        }

        ctx.Settings.GridUnitX = unitX;
        ctx.Settings.GridUnitY = unitY;
        ctx.Msg(FormatGridUnit("GRIDUNIT", unitX, unitY));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// The 0.### format shows at most three decimals, e.g. 0.12345 is displayed as 0.123 while the
    /// stored value keeps full precision.
    /// </summary>
    public static string FormatGridUnit(string label, double unitX, double unitY)
        => $"{label}: X = {unitX:0.###}  Y = {unitY:0.###}";

    public static bool IsValidGridUnit(double value) => value > 0;

    public static bool TryParseGridUnit(string input, out double unitX, out double unitY)
    {
        unitX = 0;
        unitY = 0;
        // Splits at the first comma only; "1,2,3" gives left "1" and right "2,3", and the right
        // part then has to parse as one number on its own.
        var comma = input.IndexOf(',');
        if (comma < 0)
        {
            return false;
        }

        var left = input[..comma].Trim();
        var right = input[(comma + 1)..].Trim();
        return TryParseDouble(left, out unitX) && TryParseDouble(right, out unitY);
    }

    public static bool TryParseDouble(string input, out double value)
    {
        // NumberStyles.Float accepts signs, a decimal point and exponents but not thousands
        // separators; negatives parse here and are rejected later by IsValidGridUnit.
        return double.TryParse(
            input,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value) ||
               double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }
}
