/*
 * Runs an interactive calculator: each non-blank line is parsed and evaluated by a small
 * recursive-descent parser, and the result is echoed. A successful result is stored and can be
 * read back as "ans" on the next line. On a parse or math error the message is shown, the stored
 * result stays unchanged and the command stays open. Enter ends the command.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// QUICKCALC — command-line calculator. Evaluates an arithmetic expression the
/// operator types, with +, -, *, /, ^, parenthesis, and a fixed set of
/// engineering functions / constants. The last result is reachable as "ans"
/// for chained calculations. Result echoes to the command line.
/// </summary>
public sealed class QuickCalcCommand : CadCommandBase
{
    public override string Name => "QUICKCALC";

    /// <summary>
    /// Starts at 0, so "ans" before any success evaluates to 0; it is updated only after a valid
    /// result.
    /// </summary>
    private double _last;

    public override void Start(CommandContext ctx)
    {
        Prompt = "Biểu thức (Enter để thoát):";
        ctx.Msg("QUICKCALC — gõ biểu thức, ví dụ 12*3.5+sqrt(2). Dùng 'ans' cho kết quả trước.");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        if (input.Length == 0) return CommandResult.Continue;
        if (!TryEvaluate(input, _last, out var value, out var error))
        {
            ctx.Msg($"QUICKCALC: {error}");
            return CommandResult.Continue;
        }
        _last = value;
        // Up to 12 decimals with trailing zeros dropped and a '.' separator: 1/3 prints
        // 0.333333333333 and 2.50 prints 2.5.
        ctx.Msg("= " + value.ToString("0.############", CultureInfo.InvariantCulture));
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("QUICKCALC: thoát.");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Parse and evaluate an arithmetic expression. Tiny recursive-descent parser;
    /// no regex, no eval. Supports +, -, *, /, ^, parentheses, unary minus,
    /// constants pi, e, ans, and functions sqrt, abs, sin, cos, tan, asin, acos,
    /// atan, ln, log, round, floor, ceil. ans refers to the value passed in.
    /// </summary>
    public static bool TryEvaluate(string expression, double ans, out double value, out string error)
    {
        value = 0;
        error = "";
        try
        {
            var p = new ExpressionParser(expression, ans);
            value = p.Parse();
            // Results the parser lets through can still be invalid: asin(2) yields NaN and 10^400
            // overflows to infinity, and both are rejected here.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                error = "kết quả không hợp lệ.";
                return false;
            }
            return true;
        }
        catch (FormatException ex)
        {
            error = ex.Message;
            return false;
        }
        catch (DivideByZeroException)
        {
            error = "chia cho 0.";
            return false;
        }
    }

    /// <summary>
    /// Precedence from loosest to tightest is AddSub, MulDiv, Power, Unary, Atom; `_i` is the
    /// shared cursor that every step advances.
    /// </summary>
    private sealed class ExpressionParser
    {
        private readonly string _s;
        private int _i;
        private double _ans;
        public ExpressionParser(string text, double ans) { _ans = ans; _s = text; }

        public double Parse()
        {
            var v = ParseAddSub();
            SkipSpace();
            // Leftover input after a complete expression is an error: in "2 3" the '3' is reported
            // at position 3.
            if (_i < _s.Length) throw new FormatException($"ký tự lạ '{_s[_i]}' ở vị trí {_i + 1}.");
            return v;
        }

        /// <summary>
        /// Left-associative loop: "10-4-3" is (10-4)-3, which is 3.
        /// </summary>
        private double ParseAddSub()
        {
            var left = ParseMulDiv();
            while (true)
            {
                SkipSpace();
                if (Eat('+')) left += ParseMulDiv();
                else if (Eat('-')) left -= ParseMulDiv();
                else break;
            }
            return left;
        }

        private double ParseMulDiv()
        {
            var left = ParsePower();
            while (true)
            {
                SkipSpace();
                if (Eat('*')) left *= ParsePower();
                else if (Eat('/'))
                {
                    var d = ParsePower();
                    // Only an exactly zero divisor is rejected; "1/(2-2)" throws, and
                    // `TryEvaluate` turns that into the division-by-zero message.
                    if (d == 0) throw new DivideByZeroException();
                    left /= d;
                }
                else break;
            }
            return left;
        }

        /// <summary>
        /// `ParseUnary` runs before '^' is seen, so "-2^2" is (-2)^2 = 4; the recursion makes '^'
        /// right-associative, so 2^3^2 is 2^9 = 512.
        /// </summary>
        private double ParsePower()
        {
            var left = ParseUnary();
            SkipSpace();
            if (Eat('^'))
            {
                // Right-associative exponent — re-parse to keep precedence right.
                var right = ParsePower();
                return Math.Pow(left, right);
            }
            return left;
        }

        private double ParseUnary()
        {
            SkipSpace();
            // Signs can be stacked: "--3" is 3 and "+-3" is -3.
            if (Eat('-')) return -ParseUnary();
            if (Eat('+')) return ParseUnary();
            return ParseAtom();
        }

        private double ParseAtom()
        {
            SkipSpace();
            // Input that ends where an operand is expected, as in "3+", is reported as a missing
            // operand.
            if (_i >= _s.Length) throw new FormatException("biểu thức thiếu vế.");
            if (Eat('('))
            {
                var v = ParseAddSub();
                SkipSpace();
                if (!Eat(')')) throw new FormatException("thiếu dấu ')'.");
                return v;
            }
            // An identifier is a letter followed by letters or digits and is lower-cased, so "PI"
            // and "Ans" work; if '(' follows, it is a one-argument function call.
            if (char.IsLetter(_s[_i]))
            {
                int start = _i;
                while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]))) _i++;
                var name = _s[start.._i].ToLowerInvariant();
                SkipSpace();
                if (Eat('('))
                {
                    var arg = ParseAddSub();
                    SkipSpace();
                    if (!Eat(')')) throw new FormatException($"hàm {name} thiếu dấu ')'.");
                    return ApplyFunction(name, arg);
                }
                return name switch
                {
                    "pi" => Math.PI,
                    "e" => Math.E,
                    "ans" => _ans,
                    _ => throw new FormatException($"không biết '{name}'.")
                };
            }
            // Number — digits with optional single decimal point.
            int numStart = _i;
            while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.')) _i++;
            // No digits means the current character starts nothing valid, e.g. "*3" fails at
            // position 1; the length check above guarantees `_s[_i]` exists.
            if (numStart == _i) throw new FormatException($"ký tự lạ '{_s[_i]}' ở vị trí {_i + 1}.");
            var token = _s[numStart.._i];
            // The scan accepts any run of digits and dots, so "1.2.3" fails here; "1e5" stops
            // after "1" and then fails on the stray 'e'.
            if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var v2))
                throw new FormatException("số không hợp lệ '" + token + "'.");
            return v2;
        }

        /// <summary>
        /// Trig functions take degrees and inverse trig returns degrees: sin(30) = 0.5 and atan(1)
        /// = 45. `Math.Round` rounds halves to even, so round(2.5) = 2.
        /// </summary>
        private static double ApplyFunction(string name, double arg) => name switch
        {
            "sqrt" => !(arg < 0) ? Math.Sqrt(arg) : throw new FormatException("sqrt của số âm."),
            "abs" => Math.Abs(arg),
            "sin" => Math.Sin(arg * Math.PI / 180.0),
            "cos" => Math.Cos(arg * Math.PI / 180.0),
            "tan" => Math.Tan(arg * Math.PI / 180.0),
            "asin" => Math.Asin(arg) * 180.0 / Math.PI,
            "acos" => Math.Acos(arg) * 180.0 / Math.PI,
            "atan" => Math.Atan(arg) * 180.0 / Math.PI,
            "ln" => !(arg <= 0) ? Math.Log(arg) : throw new FormatException("ln của số không dương."),
            "log" => !(arg <= 0) ? Math.Log10(arg) : throw new FormatException("log của số không dương."),
            "round" => Math.Round(arg),
            "floor" => Math.Floor(arg),
            "ceil" => Math.Ceiling(arg),
            _ => throw new FormatException($"không có hàm '{name}'."),
        };

        private void SkipSpace()
        {
            while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++;
        }

        /// <summary>
        /// Skips whitespace before matching, so "( 2 )" and spaces around operators are accepted.
        /// </summary>
        private bool Eat(char c)
        {
            SkipSpace();
            if (_i < _s.Length && _s[_i] == c) { _i++; return true; }
            return false;
        }
    }
}
