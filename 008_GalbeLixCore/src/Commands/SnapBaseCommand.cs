/*
 * Sets the snap/grid base point from a picked point, a single "x,y" entry, or X and Y typed one
 * after the other. A two-step state holds the pending X between entries. Every successful path
 * goes through SetSnapBase, which writes both coordinates, echoes them and redraws.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

public sealed class SnapBaseCommand : CadCommandBase
{
    /// <summary>
    /// Input accepts a point, an x,y pair or a lone X; Y waits for the second coordinate.
    /// </summary>
    private enum Step { Input, Y }

    private Step _step;
    /// <summary>
    /// Set together with Step.Y, so it always has a value when the Y branch reads it.
    /// </summary>
    private double? _pendingX;

    public override string Name => "SNAPBASE";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Input;
        _pendingX = null;
        Prompt = "SNAPBASE (điểm gốc snap/lưới) hoặc x,y:";
        EchoCurrent(ctx);
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
        => SetSnapBase(point.X, point.Y, ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        if (_step == Step.Y)
        {
            if (!TryParseDouble(trimmed, out var baseY))
            {
                ctx.Msg("SNAPBASE: nhập Y (số).");
                return CommandResult.Continue;
            }

            return SetSnapBase(_pendingX!.Value, baseY, ctx);
        }

        // The comma split is tried before a single number, so "1,5" is taken as the point (1, 5),
        // even in a culture where it would read as one and a half.
        if (TryParseSnapBase(trimmed, out var x, out var y))
            return SetSnapBase(x, y, ctx);

        if (TryParseDouble(trimmed, out x))
        {
            _pendingX = x;
            _step = Step.Y;
            Prompt = "Nhập Y:";
            return CommandResult.Continue;
        }

        ctx.Msg("SNAPBASE: nhập x,y hoặc X rồi Y.");
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static void EchoCurrent(CommandContext ctx)
    {
        ctx.Msg(FormatSnapBase("SNAPBASE hiện tại", ctx.Settings.SnapBaseX, ctx.Settings.SnapBaseY));
    }

    public static CommandResult SetSnapBase(double x, double y, CommandContext ctx)
    {
        ctx.Settings.SnapBaseX = x;
        ctx.Settings.SnapBaseY = y;
        ctx.Msg(FormatSnapBase("SNAPBASE", x, y));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Shows at most three decimals: 1.23456 appears as 1.235 and 10 as 10.
    /// </summary>
    public static string FormatSnapBase(string label, double x, double y)
        => $"{label}: X = {x:0.###}  Y = {y:0.###}";

    public static bool TryParseSnapBase(string input, out double x, out double y)
    {
        x = 0d;
        y = 0d;
        // Only the first comma splits the input. In "1,5,2" the right part is "5,2", and that part
        // must parse on its own for the call to succeed.
        var comma = input.IndexOf(',');
        if (comma < 0)
            return false;

        var left = input[..comma].Trim();
        var right = input[(comma + 1)..].Trim();
        return TryParseDouble(left, out x) && TryParseDouble(right, out y);
    }

    public static bool TryParseDouble(string input, out double value)
    {
        return double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }
}
