/*
 * Runs one dimensional constraint command per DimensionalConstraintKind. The user picks one
 * entity, or two lines for Angular, sees the current measurement, then types a value or presses
 * Enter to keep it. ApplyValue reshapes the changed entity through TryApply and then stores the
 * value as a named DimensionalConstraint. It pushes one undo step for the geometry and a second
 * for the constraint record. Typed values go through TryParseValue, a small recursive-descent
 * evaluator over numbers, + - * / and brackets. TryMeasure, TryRadius and AngleBetweenDeg are
 * public static helpers, and TryMeasure also serves DCCONVERT.
 */
using System;
using System.Globalization;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Ràng buộc kích thước (DOF): đặt khoảng cách ngang/đứng, chiều dài, góc, bán kính, đường kính
/// theo tham số, và giải tại chỗ. Mỗi lần đặt ghi một ràng buộc kích thước riêng, hoàn tác được.
///
/// Giải bằng đặt lại toạ độ:
///  - Khoảng cách ngang/đứng/chiều dài: co phần tử tới đúng giá trị về phía hướng hiện tại.
///  - Góc: giữ đoạn thứ nhất, xoay đoạn thứ hai quanh đỉnh chung hoặc giao điểm; giá trị âm xoay ngược lại.
///  - Bán kính/đường kính: co giãn theo tỉ số. Báo lỗi nếu chọn sai loại đối tượng.
///
/// Giá trị nhập dạng &lt;Tên&gt;=&lt;biểu thức&gt; (ví dụ L=10) hoặc chỉ &lt;biểu thức&gt;:
/// tên chỉ được kiểm tra hợp lệ, biểu thức gồm số, + - * / và ngoặc.
/// </summary>
public sealed class DimensionalConstraintCommand : CadCommandBase
{
    /// <summary>
    /// _kind is fixed at construction and drives the prompts, measuring, solving and the name
    /// prefix. _first and _second hold the picks and are cleared on Start; _second is used only by
    /// Angular.
    /// </summary>
    private readonly DimensionalConstraintKind _kind;
    private Entity? _first;
    private Entity? _second;

    public DimensionalConstraintCommand(DimensionalConstraintKind kind)
    {
        _kind = kind;
    }

    /// <summary>
    /// Gives names such as DCRADIUS or DCANGULAR, which appear in messages and undo labels.
    /// </summary>
    public override string Name => "DC" + _kind.ToString().ToUpperInvariant();

    private bool NeedsTwo => _kind == DimensionalConstraintKind.Angular;

    public override void Start(CommandContext ctx)
    {
        _first = null;
        _second = null;
        Prompt = NeedsTwo ? "Chọn đoạn thẳng thứ nhất:" : "Chọn đối tượng:";
        ctx.Msg(Name + " — " + Label(_kind));
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        var tol = ctx.Camera.Scale * 8;
        var entity = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings, false, false, false);
        if (entity == null)
        {
            ctx.Msg(Name + ": không trúng đối tượng nào.");
            return CommandResult.Continue;
        }

        // The first pick is taken whatever its type. A wrong type is reported only when AskValue
        // measures it, which cancels the command; for Angular that happens after the second pick.
        if (_first == null)
        {
            _first = entity;
            if (NeedsTwo)
            {
                Prompt = "Chọn đoạn thẳng thứ hai (sẽ xoay):";
                return CommandResult.Continue;
            }
            return AskValue(ctx);
        }

        if (NeedsTwo && _second == null)
        {
            // The same entity is refused as the second line, checked by Id.
            if (entity.Id == _first.Id)
            {
                ctx.Msg(Name + ": chọn đoạn khác.");
                return CommandResult.Continue;
            }
            _second = entity;
            return AskValue(ctx);
        }

        return CommandResult.Continue;
    }

    private CommandResult AskValue(CommandContext ctx)
    {
        if (!TryMeasure(_kind, _first!, _second, out var current, out var error))
        {
            ctx.Msg(Name + ": " + error);
            return CommandResult.Cancelled;
        }

        // The current value is offered as the default, shown with up to three decimals in
        // invariant culture: 12.34567 appears as <12.346>.
        Prompt = UnitLabel(_kind) + " <" + current.ToString("0.###", CultureInfo.InvariantCulture) + ">:";
        ctx.Msg($"{Name}: giá trị hiện tại {current:0.###} {UnitSuffix(_kind)}.");
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Text is ignored until all picks are made. A value that does not parse keeps the command
        // open for a retry.
        if (_first == null)
        {
            return CommandResult.Continue;
        }

        if (NeedsTwo && _second == null)
        {
            return CommandResult.Continue;
        }

        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return CommandResult.Continue;
        }

        if (!TryParseValue(trimmed, out var value))
        {
            ctx.Msg(Name + ": '" + trimmed + "' không phải số.");
            return CommandResult.Continue;
        }

        return ApplyValue(ctx, value);
    }

    /// <summary>
    /// Enter before any pick cancels. After picking, it re-measures and applies the current value,
    /// which records a constraint at the present size. For Angular with only one line picked,
    /// TryMeasure fails and the command cancels.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_first == null)
        {
            ctx.Msg(Name + ": huỷ.");
            return CommandResult.Cancelled;
        }

        if (!TryMeasure(_kind, _first, _second, out var current, out var error))
        {
            ctx.Msg(Name + ": " + error);
            return CommandResult.Cancelled;
        }

        return ApplyValue(ctx, current);
    }

    private CommandResult ApplyValue(CommandContext ctx, double value)
    {
        // Angles keep their sign because the sign picks the rotation side. Other kinds use the
        // magnitude, so typing -10 for a length applies and stores 10.
        if (_kind != DimensionalConstraintKind.Angular)
        {
            value = Math.Abs(value);
        }

        // The changed entity is the second line for Angular and the only pick otherwise. Its
        // clones before and after TryApply form the geometry undo step.
        var target = _second ?? _first!;
        var before = target.CloneEntity();

        // TryApply checks its inputs before writing, so on failure the entity is unchanged and
        // nothing is pushed.
        if (!TryApply(_kind, _first!, _second, value, out var error))
        {
            ctx.Msg(Name + ": " + error);
            return CommandResult.Cancelled;
        }

        var after = target.CloneEntity();
        ctx.PushGeometryUndo(target, before, after, Name);

        // The constraint is recorded after the geometry change as its own undo step. SecondId is
        // Guid.Empty for single-entity kinds.
        var store = ctx.Document.Constraints;
        var constraint = new DimensionalConstraint
        {
            Name = store.NextName(Prefix(_kind)),
            Kind = _kind,
            FirstId = _first!.Id,
            SecondId = _second?.Id ?? Guid.Empty,
            Value = value
        };
        store.Add(constraint);
        ctx.Undo.Push(new LambdaUndo(
            Name + " (tham số)",
            () => store.Dimensional.RemoveAll(d => d.Id == constraint.Id),
            () => store.Add(constraint)));

        ctx.Msg($"{Name}: {constraint.Name} = {value:0.###} {UnitSuffix(_kind)}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// "&lt;Tên&gt;=&lt;biểu thức&gt;" thì kiểm tra tên rồi tính vế phải, "&lt;biểu thức&gt;" thì tính thẳng.
    /// Biểu thức gồm số, + - * / và ngoặc.
    /// </summary>
    public static bool TryParseValue(string input, out double value)
    {
        value = 0;
        var s = (input ?? "").Trim();
        // Only an '=' after at least one character splits off a name; a leading '=' stays in the
        // text and the expression parse then fails. The name is checked but not kept. It must be a
        // letter or underscore followed by letters, digits or underscores, so "L1=5" passes and
        // "1L=5" fails.
        var eq = s.IndexOf('=');
        if (eq > 0)
        {
            var name = s.Substring(0, eq).Trim();
            if (name.Length == 0 || (!char.IsLetter(name[0]) && name[0] != '_') || !name.All(c => char.IsLetterOrDigit(c) || c == '_'))
            {
                return false; // tên tham số không hợp lệ
            }
            s = s[(eq + 1)..].Trim();
        }

        if (s.Length == 0)
        {
            return false;
        }

        var i = 0;
        if (!BieuThuc(s, ref i, out value))
        {
            return false;
        }

        // The whole text must be consumed and the result must be finite. "5 6" stops after 5 and
        // fails, and so does a product that overflows to infinity.
        return i == s.Length && double.IsFinite(value);
    }

    /// <summary>
    /// This is the lowest precedence level: terms from Hang are added or subtracted left to right,
    /// so "10-2-3" gives 5.
    /// </summary>
    private static bool BieuThuc(string s, ref int i, out double v)
    {
        if (!Hang(s, ref i, out v))
        {
            return false;
        }
        while (true)
        {
            Bo(s, ref i);
            if (i >= s.Length || (s[i] != '+' && s[i] != '-'))
            {
                return true;
            }
            var op = s[i++];
            if (!Hang(s, ref i, out var b))
            {
                return false;
            }
            v = op == '+' ? v + b : v - b;
        }
    }

    /// <summary>
    /// Factors from Don are multiplied or divided left to right, so "8/2*3" gives 12. A divisor
    /// smaller than 1e-12 in magnitude fails the parse.
    /// </summary>
    private static bool Hang(string s, ref int i, out double v)
    {
        if (!Don(s, ref i, out v))
        {
            return false;
        }
        while (true)
        {
            Bo(s, ref i);
            if (i >= s.Length || (s[i] != '*' && s[i] != '/'))
            {
                return true;
            }
            var op = s[i++];
            if (!Don(s, ref i, out var b))
            {
                return false;
            }
            if (op == '/' && Math.Abs(b) < 1e-12)
            {
                return false;
            }
            v = op == '*' ? v * b : v / b;
        }
    }

    private static bool Don(string s, ref int i, out double v)
    {
        v = 0;
        Bo(s, ref i);
        if (i >= s.Length)
        {
            return false;
        }

        // Leading signs apply recursively, so "--2" is 2 and "2*-3" is -6.
        if (s[i] == '-' || s[i] == '+')
        {
            var neg = s[i++] == '-';
            if (!Don(s, ref i, out v))
            {
                return false;
            }
            if (neg)
            {
                v = -v;
            }
            return true;
        }

        // A bracket recurses into BieuThuc and must be closed, or the parse fails.
        if (s[i] == '(')
        {
            i++;
            if (!BieuThuc(s, ref i, out v))
            {
                return false;
            }
            Bo(s, ref i);
            if (i >= s.Length || s[i] != ')')
            {
                return false;
            }
            i++;
            return true;
        }

        // Numbers are runs of digits and dots only. "1e3" stops at 'e' and fails the end-of-text
        // check, while "1.2.3" fails in double.TryParse.
        var start = i;
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'))
        {
            i++;
        }
        if (i == start)
        {
            return false;
        }
        if (!double.TryParse(s.AsSpan(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
        {
            return false;
        }
        return true;
    }

    private static void Bo(string s, ref int i)
    {
        while (i < s.Length && char.IsWhiteSpace(s[i]))
        {
            i++;
        }
    }

    /// <summary>Giá trị hiện tại của ràng buộc trên các đối tượng đã chọn.</summary>
    public static bool TryMeasure(DimensionalConstraintKind kind, Entity first, Entity? second, out double value, out string error)
    {
        value = 0;
        error = "";
        switch (kind)
        {
            // Linear and Vertical measure the absolute X or Y extent, not the length. A line from
            // (0,0) to (3,4) gives 3 and 4 for those kinds, and 5 as Aligned.
            case DimensionalConstraintKind.Linear:
                if (first is CadLine l1)
                {
                    value = Math.Abs(l1.End.X - l1.Start.X);
                    return true;
                }
                break;
            case DimensionalConstraintKind.Vertical:
                if (first is CadLine l2)
                {
                    value = Math.Abs(l2.End.Y - l2.Start.Y);
                    return true;
                }
                break;
            case DimensionalConstraintKind.Aligned:
                if (first is CadLine l3)
                {
                    value = Vec2.Distance(l3.Start, l3.End);
                    return true;
                }
                break;
            case DimensionalConstraintKind.Radius:
                if (TryRadius(first, out var r1))
                {
                    value = r1;
                    return true;
                }
                break;
            case DimensionalConstraintKind.Diameter:
                if (TryRadius(first, out var r2))
                {
                    value = r2 * 2;
                    return true;
                }
                break;
            case DimensionalConstraintKind.Angular:
                if (first is CadLine a && second is CadLine b)
                {
                    // With a shared endpoint the result is the interior angle, the smaller of the
                    // directed angle and 360 minus it, so 90 and 270 both give 90. Without one it
                    // is the 0..180 angle between the line directions.
                    if (TryDinhChung(a, b, out var apex, out var xa, out var xb))
                    {
                        value = Math.Min(GocCoHuong(apex, xa, xb), 360 - GocCoHuong(apex, xa, xb));
                        return true;
                    }
                    value = AngleBetweenDeg(a, b);
                    return true;
                }
                break;
        }

        // Reached only when the entity types do not fit the kind.
        error = kind is DimensionalConstraintKind.Radius or DimensionalConstraintKind.Diameter
            ? "cần chọn đường tròn hoặc cung."
            : "cần chọn đoạn thẳng.";
        return false;
    }

    /// <summary>Áp ràng buộc kích thước lên hình bằng cách đặt lại toạ độ.</summary>
    public static bool TryApply(DimensionalConstraintKind kind, Entity first, Entity? second, double value, out string error)
    {
        error = "";
        // Every kind except Angular uses the magnitude. Diameter is halved so that circles and
        // arcs share the radius solver.
        return kind switch
        {
            DimensionalConstraintKind.Linear => TryLinear(first, Math.Abs(value), out error),
            DimensionalConstraintKind.Vertical => TryVertical(first, Math.Abs(value), out error),
            DimensionalConstraintKind.Aligned => TryAligned(first, Math.Abs(value), out error),
            DimensionalConstraintKind.Radius => TryRadiusApply(first, Math.Abs(value), out error),
            DimensionalConstraintKind.Diameter => TryRadiusApply(first, Math.Abs(value) / 2, out error),
            DimensionalConstraintKind.Angular => TryAngular(first, second, value, out error),
            _ => Fail(out error, "loại ràng buộc chưa hỗ trợ.")
        };
    }

    private static bool Fail(out string error, string message)
    {
        error = message;
        return false;
    }

    private static bool TryLinear(Entity entity, double value, out string error)
    {
        error = "";
        if (entity is not CadLine line)
        {
            error = "cần chọn đoạn thẳng.";
            return false;
        }
        if (value < 0)
        {
            error = "giá trị phải không âm.";
            return false;
        }

        // Start and End.Y stay fixed, and End.X is set value away from Start.X on the side where
        // End already lies. Start (5,0), End (2,3) and value 10 give End (-5,3). When the X values
        // are equal, the line extends towards +X.
        var sign = line.End.X >= line.Start.X ? 1.0 : -1.0;
        line.End = new Vec2(line.Start.X + (value * sign), line.End.Y);
        return true;
    }

    private static bool TryVertical(Entity entity, double value, out string error)
    {
        error = "";
        if (entity is not CadLine line)
        {
            error = "cần chọn đoạn thẳng.";
            return false;
        }

        // The same rule applies on Y: End.Y is set value away from Start.Y on its current side,
        // towards +Y when the Y values are equal.
        var sign = line.End.Y >= line.Start.Y ? 1.0 : -1.0;
        line.End = new Vec2(line.End.X, line.Start.Y + (value * sign));
        return true;
    }

    private static bool TryAligned(Entity entity, double value, out string error)
    {
        error = "";
        if (entity is not CadLine line)
        {
            error = "cần chọn đoạn thẳng.";
            return false;
        }
        if (value < 0)
        {
            error = "chiều dài phải lớn hơn 0.";
            return false;
        }
        // Zero collapses End onto Start before the direction check, so it works even on a
        // zero-length line.
        if (value == 0)
        {
            line.End = line.Start;
            return true;
        }

        // Otherwise End moves along the current direction: Start (0,0), End (3,4) and value 10
        // give End (6,8). A line shorter than 1e-9 has no direction to keep.
        var dir = line.End - line.Start;
        if (dir.Length < 1e-9)
        {
            error = "đoạn thẳng dài bằng 0, không rõ hướng.";
            return false;
        }
        line.End = line.Start + (dir.Normalized() * value);
        return true;
    }

    private static bool TryRadiusApply(Entity entity, double radius, out string error)
    {
        error = "";
        // A zero radius or diameter is refused.
        if (radius <= 0)
        {
            error = "bán kính phải lớn hơn 0.";
            return false;
        }

        switch (entity)
        {
            case CadCircle circle:
                circle.Radius = radius;
                return true;
            case CadArc arc:
                // An arc is stored as three points, so each point's offset from the centre found
                // by TryArcCircumcircle is scaled by the new radius over the old. This keeps the
                // centre and the swept angle: old 5 and new 10 move centre+(3,4) to centre+(6,8).
                // An old radius below 1e-9 is refused, since the ratio would divide by it.
                if (!DimRadiusCommand.TryArcCircumcircle(arc, out var center, out var oldRadius) || oldRadius < 1e-9)
                {
                    error = "không xác định được tâm cung.";
                    return false;
                }
                var ratio = radius / oldRadius;
                arc.Start = center + ((arc.Start - center) * ratio);
                arc.Mid = center + ((arc.Mid - center) * ratio);
                arc.End = center + ((arc.End - center) * ratio);
                return true;
            default:
                error = "cần chọn đường tròn hoặc cung.";
                return false;
        }
    }

    private static bool TryAngular(Entity first, Entity? second, double degrees, out string error)
    {
        error = "";
        if (first is not CadLine a || second is not CadLine b)
        {
            error = "cần chọn hai đoạn thẳng.";
            return false;
        }
        if (Vec2.Distance(a.Start, a.End) < 1e-9 || Vec2.Distance(b.Start, b.End) < 1e-9)
        {
            error = "đoạn thẳng dài bằng 0, không rõ hướng.";
            return false;
        }

        var rad = degrees * Math.PI / 180.0;
        if (TryDinhChung(a, b, out var apex, out var xa, out var xb))
        {
            // Đỉnh chung: đặt tia thứ hai lệch tia thứ nhất đúng góc, về phía tia thứ hai đang nằm,
            // giữ nguyên độ dài tia thứ hai.
            var counterClockwise = GocCoHuong(apex, xa, xb) <= 180.000000001;
            var baseAngle = Math.Atan2(xa.Y - apex.Y, xa.X - apex.X);
            var newAngle = counterClockwise ? baseAngle + rad : baseAngle - rad;
            var length = Vec2.Distance(apex, xb);
            var moved = apex + new Vec2(Math.Cos(newAngle), Math.Sin(newAngle)) * length;
            // Only b's far end moves, and the end touching the apex stays.
            if (Vec2.Distance(b.Start, apex) < 1e-6)
            {
                b.End = moved;
            }
            else
            {
                b.Start = moved;
            }
            return true;
        }

        // Hai đoạn không chung đỉnh: xoay đoạn thứ hai quanh giao điểm, giữ phía hiện tại.
        var da = a.End - a.Start;
        var db = b.End - b.Start;
        // The angle from a's heading to b's heading is reduced to 0..180. Up to 90, a's direction
        // is turned by the value; otherwise it is turned by the value minus 180 degrees. With a
        // along 0 and b along 120 degrees, 120 exceeds 90, so a value of 60 yields direction -120.
        var currentLeft = (((Math.Atan2(db.Y, db.X) - Math.Atan2(da.Y, da.X)) * 180.0 / Math.PI % 180.0) + 180.0) % 180.0 <= 90.000000001;
        var rotated = da.Rotate(currentLeft ? rad : rad - Math.PI);

        // When TryGiaoDuong finds no intersection, b turns about its own Start.
        var center = GeometricConstraintCommand.TryGiaoDuong(a, b, out var giao) ? giao : b.Start;
        GeometricConstraintCommand.XoayVeHuong(b, center, rotated);
        return true;
    }

    /// <summary>
    /// Tries the four endpoint pairings in a fixed order with a 1e-6 tolerance. The first match
    /// gives the apex and each line's other end, so a.Start wins when several ends touch.
    /// </summary>
    private static bool TryDinhChung(CadLine a, CadLine b, out Vec2 dinh, out Vec2 xaA, out Vec2 xaB)
    {
        dinh = xaA = xaB = default;
        if (Vec2.Distance(a.Start, b.Start) < 1e-6)
        {
            dinh = a.Start;
            xaA = a.End;
            xaB = b.End;
            return true;
        }
        if (Vec2.Distance(a.Start, b.End) < 1e-6)
        {
            dinh = a.Start;
            xaA = a.End;
            xaB = b.Start;
            return true;
        }
        if (Vec2.Distance(a.End, b.Start) < 1e-6)
        {
            dinh = a.End;
            xaA = a.Start;
            xaB = b.End;
            return true;
        }
        if (Vec2.Distance(a.End, b.End) < 1e-6)
        {
            dinh = a.End;
            xaA = a.Start;
            xaB = b.Start;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the directed angle in degrees from the ray apex-to-xaA to the ray apex-to-xaB,
    /// counterclockwise positive as with atan2, normalised to 0..360. Rays to (1,0) and (0,-1) give
    /// -90, which is returned as 270.
    /// </summary>
    private static double GocCoHuong(Vec2 dinh, Vec2 xaA, Vec2 xaB)
    {
        var angle = (Math.Atan2(xaB.Y - dinh.Y, xaB.X - dinh.X) - Math.Atan2(xaA.Y - dinh.Y, xaA.X - dinh.X)) * (180.0 / Math.PI);
        angle %= 360;
        return angle < 0 ? angle + 360 : angle;
    }

    /// <summary>
    /// Arcs count only when a circumcircle is found from their three points. Other entities fail
    /// with radius 0.
    /// </summary>
    public static bool TryRadius(Entity entity, out double radius)
    {
        switch (entity)
        {
            case CadCircle circle:
                radius = circle.Radius;
                return true;
            case CadArc arc when DimRadiusCommand.TryArcCircumcircle(arc, out _, out var r):
                radius = r;
                return true;
            default:
                radius = 0;
                return false;
        }
    }

    /// <summary>Góc giữa phương hai đoạn, trong khoảng 0..180 độ.</summary>
    public static double AngleBetweenDeg(CadLine a, CadLine b)
    {
        var ta = Math.Atan2(a.End.Y - a.Start.Y, a.End.X - a.Start.X);
        var tb = Math.Atan2(b.End.Y - b.Start.Y, b.End.X - b.Start.X);
        double diff = (tb - ta) * (180.0 / Math.PI);
        diff %= 180;
        if (diff < 0)
        {
            diff += 180;
        }
        return diff;
    }

    /// <summary>
    /// Prefix passed to store.NextName; Linear, Vertical and Aligned all share "d".
    /// </summary>
    private static string Prefix(DimensionalConstraintKind kind) => kind switch
    {
        DimensionalConstraintKind.Angular => "ang",
        DimensionalConstraintKind.Radius => "rad",
        DimensionalConstraintKind.Diameter => "dia",
        _ => "d"
    };

    private static string Label(DimensionalConstraintKind kind) => kind switch
    {
        DimensionalConstraintKind.Linear => "khoảng cách ngang",
        DimensionalConstraintKind.Vertical => "khoảng cách đứng",
        DimensionalConstraintKind.Aligned => "chiều dài theo phương đoạn",
        DimensionalConstraintKind.Angular => "góc giữa hai đoạn",
        DimensionalConstraintKind.Radius => "bán kính",
        DimensionalConstraintKind.Diameter => "đường kính",
        _ => kind.ToString()
    };

    private static string UnitLabel(DimensionalConstraintKind kind) =>
        kind == DimensionalConstraintKind.Angular ? "Góc (độ)" : "Giá trị (mm)";

    private static string UnitSuffix(DimensionalConstraintKind kind) =>
        kind == DimensionalConstraintKind.Angular ? "độ" : "mm";
}
