/*
 * Evaluates a typed expression to either a plain number or a three-component point using a
 * recursive-descent parser. TryEvaluate builds a Parser over the text and the previous answer.
 * Parse then descends AddSub → MulDiv → Power → Unary → Atom, and every level moves the one shared
 * cursor _i forward through SkipSpace and Eat. Atoms are parenthesised groups, [x,y] or [x,y,z]
 * literals, named constants, number literals, or calls handed to HamGoi. Parse and math failures
 * are thrown as FormatException or DivideByZeroException, and TryEvaluate turns them into error
 * text; CanVecTo is a separate text scan that does no parsing.
 */
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>CAL — số thường <b>hoặc</b> điểm.</summary>
public static class CalEvaluator
{
    /// <summary>
    /// Returns false with a message in two cases: when parsing throws, value stays at default; when
    /// the result is not finite, value still holds that result. For example, 10^400 parses but
    /// Math.Pow gives infinity, and acos(2) gives NaN, so both fail here rather than inside the
    /// parser.
    /// </summary>
    public static bool TryEvaluate(string expression, double ans, out CalValue value, out string error)
    {
        value = default;
        error = "";
        try
        {
            var p = new Parser(expression, ans);
            value = p.Parse();
            // A point passes only if all three components are finite, Z included, even though
            // 2-component literals set Z to 0.
            var ok = value.LaDiem
                ? double.IsFinite(value.X) && double.IsFinite(value.Y) && double.IsFinite(value.Z)
                : double.IsFinite(value.Num);
            if (!ok)
            {
                error = "kết quả không hợp lệ.";
                return false;
            }
            return true;
        }
        catch (FormatException e) { error = e.Message; return false; }
        catch (DivideByZeroException) { error = "chia cho 0."; return false; }
    }

    /// <summary>Biểu thức nhắc toạ độ ([x,y] hoặc hàm điểm).</summary>
    public static bool CanVecTo(string expression)
    {
        // Returns true as soon as the text holds a bracket, even one the parser would later
        // reject; otherwise it looks for point-function names as whole words.
        if (expression.Contains('[')) return true;
        var s = expression.ToLowerInvariant();
        foreach (var word in new[] { "dist", "ang", "vec", "vec1", "pld", "plt", "rot", "ill", "nor" })
        {
            var idx = 0;
            // This is a whole-word test: the characters before and after the match must not be
            // letters or digits, so 'dist(' matches while 'distance' or 'vec2' do not, and 'vec1'
            // is found by its own entry. idx moves past the word before the after-check, so the
            // loop always advances.
            while ((idx = s.IndexOf(word, idx, StringComparison.Ordinal)) >= 0)
            {
                var before = idx == 0 || !char.IsLetterOrDigit(s[idx - 1]);
                idx += word.Length;
                var after = idx >= s.Length || !char.IsLetterOrDigit(s[idx]);
                if (before && after) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Holds the input and a single forward-only cursor; _i is never reset, so each expression gets
    /// a new instance.
    /// </summary>
    private sealed class Parser
    {
        private readonly string _s;
        private int _i;

        /// <summary>
        /// Value returned by the bare name ans.
        /// </summary>
        private double _ans;
        public Parser(string text, double ans)
        {
            _ans = ans;
            _s = text;
        }

        /// <summary>
        /// After the top-level expression, any leftover character is an error reported with a
        /// 1-based position; for '2 3' the parser stops after 2 and reports '3' at position 3.
        /// </summary>
        public CalValue Parse()
        {
            var v = AddSub();
            SkipSpace();
            if (_i < _s.Length) throw new FormatException($"ký tự lạ '{_s[_i]}' ở vị trí {_i + 1}.");
            return v;
        }

        /// <summary>
        /// Loops instead of recursing on the right, so + and - group left to right: 8-3-2 is
        /// (8-3)-2 = 3, not 8-(3-2) = 7.
        /// </summary>
        private CalValue AddSub()
        {
            var v = MulDiv();
            while (true)
            {
                SkipSpace();
                if (Eat('+')) v = Cong(v, MulDiv());
                else if (Eat('-')) v = Tru(v, MulDiv());
                else return v;
            }
        }

        /// <summary>
        /// Uses the same left-to-right loop for * and /, one level below AddSub, so they bind
        /// tighter: 2+3*4 = 14.
        /// </summary>
        private CalValue MulDiv()
        {
            var v = Power();
            while (true)
            {
                SkipSpace();
                if (Eat('*')) v = Nhan(v, Power());
                else if (Eat('/')) v = Chia(v, Power());
                else return v;
            }
        }

        /// <summary>
        /// The exponent is parsed by recursing into Power, which makes ^ right-associative: 2^3^2 =
        /// 2^9 = 512. The base comes from Unary, so a leading minus is applied first: -2^2 is
        /// (-2)^2 = 4, and 2^-1 = 0.5.
        /// </summary>
        private CalValue Power()
        {
            var b = Unary();
            SkipSpace();
            if (Eat('^'))
            {
                var e = Power();
                if (b.LaDiem || e.LaDiem)
                    throw new FormatException("Power operator '^' requires real operands");
                return CalValue.So(Math.Pow(b.Num, e.Num));
            }
            return b;
        }

        /// <summary>
        /// Signs may repeat, as in --3 = 3; negating a point flips all three components.
        /// </summary>
        private CalValue Unary()
        {
            SkipSpace();
            if (Eat('-'))
            {
                var v = Unary();
                return v.LaDiem ? CalValue.Diem(-v.X, -v.Y, -v.Z) : CalValue.So(-v.Num);
            }
            // '+' một mình thường là dán từ phần mềm khác — đừng lỗi vì nó
            if (Eat('+')) return Unary();
            return Atom();
        }

        /// <summary>
        /// The checks run in order: end of input first, so reading _s[_i] below is in range, then
        /// '(' and '[', then identifiers, and finally number literals.
        /// </summary>
        private CalValue Atom()
        {
            SkipSpace();
            if (_i >= _s.Length) throw new FormatException("biểu thức thiếu vế.");
            if (Eat('('))
            {
                var v = AddSub();
                SkipSpace();
                if (!Eat(')')) throw new FormatException("thiếu dấu ')'.");
                return v;
            }
            // Each component is a full AddSub expression, so [1+1, 2*3] is [2,6,0], and a missing
            // Z becomes 0. The count is checked only after ']', so [1] and [1,2,3,4] fail there,
            // while a nested point fails as soon as its component is parsed.
            if (Eat('['))
            {
                var parts = new List<double>();
                do
                {
                    var c = AddSub();
                    if (c.LaDiem) throw new FormatException("thành phần của [x,y,z] phải là số.");
                    parts.Add(c.Num);
                    SkipSpace();
                } while (Eat(','));
                if (!Eat(']')) throw new FormatException("thiếu dấu ']' hoặc ','.");
                if (parts.Count is < 2 or > 3)
                    throw new FormatException("điểm phải có 2 hoặc 3 thành phần: [x,y] hoặc [x,y,z].");
                return CalValue.Diem(parts[0], parts[1], parts.Count == 3 ? parts[2] : 0);
            }
            // Identifiers start with a letter and continue with letters or digits; they are
            // lowercased, so PI and Pi both work.
            if (char.IsLetter(_s[_i]))
            {
                var start = _i;
                while (_i < _s.Length && char.IsLetterOrDigit(_s[_i])) _i++;
                var name = _s[start.._i].ToLowerInvariant();
                SkipSpace();
                // A '(' after the name, even with spaces between, makes it a call; 'sin()' passes
                // an empty list, which the argument-count check in HamGoi rejects.
                if (Eat('('))
                {
                    var args = new List<CalValue>();
                    SkipSpace();
                    if (!Eat(')'))
                    {
                        do { args.Add(AddSub()); SkipSpace(); } while (Eat(','));
                        if (!Eat(')')) throw new FormatException($"hàm {name} thiếu dấu ')'.");
                    }
                    return HamGoi(name, args);
                }
                // Without parentheses, only pi, e and ans yield values. The listed names get their
                // own message asking for typed coordinates, and any other name is unknown.
                return name switch
                {
                    "pi" => CalValue.So(Math.PI),
                    "e" => CalValue.So(Math.E),
                    "ans" => CalValue.So(_ans),
                    // Điểm đã chọn trên bản vẽ — CAL đứng tách khỏi bản vẽ nên chưa có,
                    // nhưng phải nói thẳng thay vì trả về một số vô nghĩa.
                    "end" or "mid" or "mee" or "cen" or "cur" or "int" or "ins" or "nea"
                         or "nod" or "per" or "tan" or "qua" or "ill1"
                        => throw new FormatException($"'{name}' cần chỉ điểm trên bản vẽ — chưa có trong CAL, gõ toạ độ [x,y]."),
                    _ => throw new FormatException($"không biết '{name}'.")
                };
            }
            // Number literals are runs of digits and dots only, with no sign or exponent. The sign
            // comes from Unary, '1.2.3' is consumed whole and then fails TryParse, and in '1e3'
            // the 'e' is left over and rejected by Parse.
            var numStart = _i;
            while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.')) _i++;
            // Reached when the character starts nothing accepted, such as '#' or a stray ')'.
            if (numStart == _i) throw new FormatException($"ký tự lạ '{_s[_i]}' ở vị trí {_i + 1}.");
            var text = _s[numStart.._i];
            // The invariant culture fixes '.' as the decimal separator; '.5' parses as 0.5.
            if (!double.TryParse(text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var n))
                throw new FormatException($"số không hợp lệ '{text}'.");
            return CalValue.So(n);
        }

        // ── toán tử ──
        private static CalValue Cong(CalValue a, CalValue b) =>
            a.LaDiem && b.LaDiem ? CalValue.Diem(a.X + b.X, a.Y + b.Y, a.Z + b.Z)
            : !a.LaDiem && !b.LaDiem ? CalValue.So(a.Num + b.Num)
            : throw new FormatException("không cộng được số với điểm.");

        /// <summary>
        /// As with addition, the operands must both be points or both be numbers; point minus point
        /// is the component difference.
        /// </summary>
        private static CalValue Tru(CalValue a, CalValue b) =>
            a.LaDiem && b.LaDiem ? CalValue.Diem(a.X - b.X, a.Y - b.Y, a.Z - b.Z)
            : !a.LaDiem && !b.LaDiem ? CalValue.So(a.Num - b.Num)
            : throw new FormatException("không trừ được số với điểm.");

        // điểm × điểm = tích vô hướng (số); × số = nhân tỉ lệ
        private static CalValue Nhan(CalValue a, CalValue b) =>
            a.LaDiem && b.LaDiem ? CalValue.So(a.X * b.X + a.Y * b.Y + a.Z * b.Z)
            : a.LaDiem ? CalValue.Diem(a.X * b.Num, a.Y * b.Num, a.Z * b.Num)
            : b.LaDiem ? CalValue.Diem(a.Num * b.X, a.Num * b.Y, a.Num * b.Z)
            : CalValue.So(a.Num * b.Num);

        /// <summary>
        /// A point can be divided by a number, which scales each component, but nothing can be
        /// divided by a point. The zero test is exact, so a tiny nonzero divisor still divides.
        /// </summary>
        private static CalValue Chia(CalValue a, CalValue b)
        {
            if (b.LaDiem) throw new FormatException("không chia cho điểm.");
            if (b.Num == 0) throw new DivideByZeroException();
            return a.LaDiem ? CalValue.Diem(a.X / b.Num, a.Y / b.Num, a.Z / b.Num)
                            : CalValue.So(a.Num / b.Num);
        }

        /// <summary>
        /// Point functions are tried first in the switch. Each case returns or throws except abs,
        /// which breaks out when its argument is not a single point, so numeric abs is handled by
        /// the scalar table after the switch.
        /// </summary>
        private static CalValue HamGoi(string ten, List<CalValue> a)
        {
            // Throws unless exactly d arguments were given.
            void Can(string hamTen, List<CalValue> dsach, int d)
            { if (dsach.Count != d) throw new FormatException($"hàm {hamTen} cần {d} đối số."); }

            // Toạ độ — đối số phải là điểm ([x,y] hoặc [x,y,z])
            switch (ten)
            {
                // 3D Euclidean distance: dist([0,0],[3,4]) = 5.
                case "dist":
                    Can(ten, a, 2); RequirePoints(ten, a[0], a[1]);
                    return CalValue.So(Math.Sqrt(Sq(a[1].X - a[0].X) + Sq(a[1].Y - a[0].Y) + Sq(a[1].Z - a[0].Z)));
                // With two points, returns the direction of the second as seen from the first, in
                // degrees, straight from Atan2, so the range is -180 to 180: ang([0,0],[0,-1]) =
                // -90. Any other argument count must be three.
                case "ang":
                    if (a.Count == 2)
                    {
                        RequirePoints(ten, a[0], a[1]);
                        return CalValue.So(Math.Atan2(a[1].Y - a[0].Y, a[1].X - a[0].X) * 180 / Math.PI);
                    }
                    Can(ten, a, 3); RequirePoints(ten, a[0], a[1], a[2]);
                    {
                        // ang(A,B,C): góc tại đỉnh A từ AB sang AC, theo độ, CCW dương, về [0,360)
                        var aB = Math.Atan2(a[1].Y - a[0].Y, a[1].X - a[0].X);
                        var aC = Math.Atan2(a[2].Y - a[0].Y, a[2].X - a[0].X);
                        var g = (aC - aB) * 180 / Math.PI;
                        // The three-point form is wrapped into [0,360): with AB at 90 degrees and
                        // AC at 0, the difference -90 becomes 270. Only X and Y are used.
                        g %= 360; if (g < 0) g += 360;
                        return CalValue.So(g);
                    }
                case "vec":
                    Can(ten, a, 2); RequirePoints(ten, a[0], a[1]);
                    return CalValue.Diem(a[1].X - a[0].X, a[1].Y - a[0].Y, a[1].Z - a[0].Z);
                // Unit vector from A to B; a length under 1e-12 throws DivideByZeroException,
                // which TryEvaluate reports as division by zero.
                case "vec1":
                    Can(ten, a, 2); RequirePoints(ten, a[0], a[1]);
                    {
                        var dx = a[1].X - a[0].X; var dy = a[1].Y - a[0].Y; var dz = a[1].Z - a[0].Z;
                        var ln = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                        if (ln < 1e-12) throw new DivideByZeroException();
                        return CalValue.Diem(dx / ln, dy / ln, dz / ln);
                    }
                case "abs":
                    // abs của điểm = độ dài véc-tơ từ gốc tọa độ
                    if (a.Count == 1 && a[0].LaDiem)
                        return CalValue.So(Math.Sqrt(Sq(a[0].X) + Sq(a[0].Y) + Sq(a[0].Z)));
                    break;
                // Point at distance dist from A toward B, found by scaling AB by dist/len:
                // A=[0,0], B=[10,0] and dist 3 give [3,0,0]; a negative dist goes the other way
                // from A.
                case "pld":
                    Can(ten, a, 3); RequirePoints(ten, a[0], a[1]);
                    var dist = RequireNumber(ten, a[2]).Num;
                    var len = Math.Sqrt(Sq(a[1].X - a[0].X) + Sq(a[1].Y - a[0].Y) + Sq(a[1].Z - a[0].Z));
                    if (len < 1e-12) throw new DivideByZeroException();
                    {
                        // điểm cách A một đoạn dist theo hướng AB
                        var f = dist / len;
                        return CalValue.Diem(a[0].X + (a[1].X - a[0].X) * f, a[0].Y + (a[1].Y - a[0].Y) * f,
                                             a[0].Z + (a[1].Z - a[0].Z) * f);
                    }
                // t is not clamped, so values outside 0..1 extrapolate: A=[0,0], B=[4,2] and t=0.5
                // give [2,1,0], while t=2 gives [8,4,0].
                case "plt":
                    Can(ten, a, 3); RequirePoints(ten, a[0], a[1]);
                    {
                        // điểm tại tham số t trên AB (t = 0 → A, t = 1 → B)
                        var t = RequireNumber(ten, a[2]).Num;
                        return CalValue.Diem(a[0].X + (a[1].X - a[0].X) * t, a[0].Y + (a[1].Y - a[0].Y) * t,
                                             a[0].Z + (a[1].Z - a[0].Z) * t);
                    }
                // Rotates the first point about the second by the angle in degrees,
                // counter-clockwise in the XY plane, keeping the first point's Z.
                // rot([1,0],[0,0],90) gives about [0,1,0], because cos of 90 degrees in radians
                // comes out as a tiny nonzero value.
                case "rot":
                    Can(ten, a, 3); RequirePoints(ten, a[0], a[1]);
                    var rad = RequireNumber(ten, a[2]).Num * Math.PI / 180.0;
                    var pX = a[0].X - a[1].X; var pY = a[0].Y - a[1].Y;
                    return CalValue.Diem(
                        a[1].X + pX * Math.Cos(rad) - pY * Math.Sin(rad),
                        a[1].Y + pX * Math.Sin(rad) + pY * Math.Cos(rad),
                        a[0].Z);
                case "nor":
                    // With one argument, returns the unit left normal of its XY part with Z
                    // ignored; [0,2] gives [-1,0,0].
                    if (a.Count == 1)
                    {
                        RequirePoints(ten, a[0]);
                        var len2 = Math.Sqrt(Sq(a[0].X) + Sq(a[0].Y));
                        if (len2 < 1e-12) throw new FormatException("hàm nor: véc-tơ 2D có độ dài 0.");
                        // Quay 90 độ CCW (pháp tuyến trái)
                        return CalValue.Diem(-a[0].Y / len2, a[0].X / len2, 0);
                    }
                    // With three points, returns the unit normal of their plane from the cross
                    // product of AB and AC, so its direction follows the point order.
                    Can(ten, a, 3); RequirePoints(ten, a[0], a[1], a[2]);
                    var ux = a[1].X - a[0].X; var uy = a[1].Y - a[0].Y; var uz = a[1].Z - a[0].Z;
                    var vx = a[2].X - a[0].X; var vy = a[2].Y - a[0].Y; var vz = a[2].Z - a[0].Z;
                    // Tích có hướng U x V
                    var nx = uy * vz - uz * vy;
                    var ny = uz * vx - ux * vz;
                    var nz = ux * vy - uy * vx;
                    var lenN = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    var lenU = Math.Sqrt(ux * ux + uy * uy + uz * uz);
                    // The second test below is relative: the cross length equals lenU*lenV*sin of
                    // the angle between them, so the points are rejected when that sine is at most
                    // 1e-9, whatever their scale. The first test catches an exactly zero result.
                    var lenV = Math.Sqrt(vx * vx + vy * vy + vz * vz);
                    // Véc-tơ suy biến không được trả về "(NaN; NaN; NaN)" lặng lẽ.
                    if (lenN <= 1e-12 || lenN <= 1e-9 * (lenU * lenV))
                        throw new FormatException("hàm nor: ba điểm trùng nhau hoặc thẳng hàng.");
                    return CalValue.Diem(nx / lenN, ny / lenN, nz / lenN);
                // Intersects the two infinite lines in XY, not segments; det is the 2D cross of
                // the directions and t the position along P1P2. P1=[0,0], P2=[2,0], P3=[1,-1] and
                // P4=[1,1] give det=4 and t=(1*2-(-1)*0)/4=0.5, so the result is [1,0] with P1's
                // Z.
                case "ill":
                    Can(ten, a, 4); RequirePoints(ten, a[0], a[1], a[2], a[3]);
                    {
                        // ill(P1,P2,P3,P4): Giao điểm của hai đường thẳng P1P2 và P3P4
                        double d1x = a[1].X - a[0].X, d1y = a[1].Y - a[0].Y;
                        double d2x = a[3].X - a[2].X, d2y = a[3].Y - a[2].Y;
                        var det = d1x * d2y - d1y * d2x;
                        if (Math.Abs(det) < 1e-12) throw new FormatException("hai đường thẳng song song, không có giao điểm.");
                        var t = ((a[2].X - a[0].X) * d2y - (a[2].Y - a[0].Y) * d2x) / det;
                        return CalValue.Diem(a[0].X + d1x * t, a[0].Y + d1y * t, a[0].Z);
                    }
            }

            // Every remaining name needs exactly one numeric argument. The count is checked before
            // the name is looked up, so an unknown name given two arguments reports an
            // argument-count error.
            Can(ten, a, 1);
            var x = RequireNumber(ten, a[0]).Num;
            // Trig functions take and return degrees. Results outside the real domain, such as
            // acos(2), come back as NaN and are rejected later by TryEvaluate; tan(90) gives a
            // very large finite number, not infinity. Math.Round rounds halves to even, so
            // round(2.5) = 2.
            return CalValue.So(ten switch
            {
                "sqrt" => x < 0 ? throw new FormatException("sqrt của số âm.") : Math.Sqrt(x),
                "abs" => Math.Abs(x),
                "sin" => Math.Sin(x * Math.PI / 180),   // độ
                "cos" => Math.Cos(x * Math.PI / 180),
                "tan" => Math.Tan(x * Math.PI / 180),
                "asin" => Math.Asin(x) * 180 / Math.PI,
                "acos" => Math.Acos(x) * 180 / Math.PI,
                "atan" => Math.Atan(x) * 180 / Math.PI,
                "ln" => x <= 0 ? throw new FormatException("ln của số không dương.") : Math.Log(x),
                "log" => x <= 0 ? throw new FormatException("log của số không dương.") : Math.Log10(x),
                "round" => Math.Round(x),
                "floor" => Math.Floor(x),
                "ceil" => Math.Ceiling(x),
                "r2d" => x * 180 / Math.PI,
                "d2r" => x * Math.PI / 180,
                _ => throw new FormatException($"không có hàm '{ten}'.")
            });
        }

        private static double Sq(double v) => v * v;

        private void SkipSpace()
        {
            while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++;
        }

        /// <summary>
        /// Skips whitespace itself, so callers can test for a character without a separate
        /// SkipSpace; the cursor moves only on a match.
        /// </summary>
        private bool Eat(char c)
        {
            SkipSpace();
            if (_i < _s.Length && _s[_i] == c) { _i++; return true; }
            return false;
        }

        /// <summary>
        /// Returns the value unchanged when it is a number, so callers can read .Num directly.
        /// </summary>
        internal static CalValue RequireNumber(string hamTen, CalValue v) =>
            v.LaDiem ? throw new FormatException($"hàm {hamTen} nhận một số, không nhận điểm.") : v;

        /// <summary>
        /// Every value passed must be a point; callers pass only the arguments that need to be
        /// points.
        /// </summary>
        internal static void RequirePoints(string hamTen, params CalValue[] vs)
        {
            if (vs.Any(v => !v.LaDiem))
                throw new FormatException($"hàm {hamTen}: đối số phải là điểm [x,y].");
        }
    }
}
