/*
 * Runs an interactive multiline-text command as a state machine keyed by _step. OnPoint takes the
 * two frame corners, and OnText sends typed input to the content step, to an option sub-prompt
 * (height, justify, line spacing, rotation, style, width), to ColumnOption for the column
 * sub-flow, or to CornerOption to pick an option. Most options return to the corner prompt through
 * PromptOpposite, while width and the column flows go straight to content through PromptContent.
 * At the content step, an editor can read InPlaceEdit and call the TrySetInPlace* methods, which
 * only act at that step. Create then turns the gathered state into one CadText and adds it with
 * undo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Text;

namespace GalbeLix.Core.Commands;

/// <summary>
/// MTEXT — chữ nhiều dòng: khung = 2 góc rồi nhập nội dung. Chế độ từng dòng:
/// mỗi dòng một Enter, kết thúc bằng dòng trống.
/// </summary>
public sealed class MTextCommand : CadCommandBase, IInPlaceTextEdit
{
    /// <summary>
    /// Each value names the prompt now awaiting input; OnPoint, OnText, OnEnter and ColumnOption
    /// all dispatch on it.
    /// </summary>
    private enum Step { FirstCorner, OppositeCorner, Content, AskHeight,
        AskJustify, AskLineSpacingType, AskLineSpacing, AskRotation, AskStyle,
        AskWidth, AskColumnMode, AskColumnTotalWidth, AskColumnCount,
        AskColumnGutter, AskColumnHeight, AskColumnWidth, AskColumnHeightMode }

    /// <summary>
    /// Fixed at construction; when true, content is typed one line per Enter, and InPlaceEdit
    /// returns null and TrySetInPlaceWidth refuses.
    /// </summary>
    private readonly bool _dongLenh;
    /// <summary>
    /// Lines gathered in line-by-line mode; OnEnter joins them with \P into one content string.
    /// </summary>
    private readonly List<string> _dong = new();
    /// <summary>
    /// True after the E (exact) line-spacing choice, false for A (at least); it sets the default
    /// letter shown at the L prompt and the wording of the spacing messages.
    /// </summary>
    private bool _gianDongDung;
    private Step _step;
    /// <summary>
    /// _corner is the first click, _oppositeCorner the second, and _pos the frame's top-left (min
    /// X, max Y); Create prefers the two corners and falls back to _pos, then _corner, then the
    /// origin.
    /// </summary>
    private Vec2? _corner, _pos, _oppositeCorner;
    /// <summary>
    /// _width is the wrap width, where 0 means no wrapping according to the W prompt, and
    /// _frameHeight is the frame's vertical extent, passed to the in-place frame and to the default
    /// column height.
    /// </summary>
    private double _height, _width, _frameHeight;
    /// <summary>Giãn dòng: 1 = mặc định; giá trị &gt; 1 khoảng rộng.</summary>
    private double _lineSpacing = 1;
    /// <summary>
    /// Rotation in degrees, stored as typed with no normalising.
    /// </summary>
    private double _rotationDeg;
    private TextJustify _justify = TextJustify.Left;
    private TextVerticalJustify _vertical = TextVerticalJustify.Top;
    /// <summary>0 = tự động theo chiều dài nội dung. 1 = không cột. &gt;= 2 = cố định.</summary>
    private int _columnCount = 1;
    /// <summary>
    /// Set by the dynamic-column A choice; the gutter step then sets column height to 0 and skips
    /// the height prompt.
    /// </summary>
    private bool _columnAutoHeight;
    /// <summary>
    /// Once the user picks a column mode, ApplyDefaultColumnMode stops overwriting the column count
    /// and height from settings.
    /// </summary>
    private bool _columnModeExplicit;
    private double _columnGutter;
    private double _columnHeight;
    /// <summary>
    /// Only the static-column flow uses this; the per-column width is derived from it at the height
    /// step.
    /// </summary>
    private double _columnTotalWidth;
    /// <summary>
    /// Set only by TrySetInPlaceStyle; while null, Create uses the document's current style name.
    /// </summary>
    private string? _styleName;

    public MTextCommand() : this(dongLenh: false) { }
    public MTextCommand(bool dongLenh) => _dongLenh = dongLenh;

    public override string Name => "MTEXT";

    /// <summary>
    /// Resets every field so one instance can be started again, and takes the starting text height
    /// from TextSizeCommand.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _step = Step.FirstCorner;
        _corner = _pos = _oppositeCorner = null;
        _height = TextSizeCommand.ResolveNewTextHeight(ctx); _width = 0;
        _frameHeight = 0;
        _lineSpacing = 1;
        _rotationDeg = 0;
        _justify = TextJustify.Left;
        _vertical = TextVerticalJustify.Top;
        _columnCount = 1;
        _columnAutoHeight = false;
        _columnModeExplicit = false;
        _columnGutter = 0;
        _columnHeight = 0;
        _columnTotalWidth = 0;
        _styleName = null;
        _dong.Clear(); _gianDongDung = false;
        ExpectsNumericText = false;
        ExpectsFreeText = false;
        Prompt = "Chỉ góc thứ nhất của khung chữ:";
        ctx.Msg($"MTEXT — kiểu chữ hiện tại: \"{ctx.Document.TextStyles.CurrentStyleName ?? "Standard"}\", " +
                $"cao chữ: {Fmt(_height)}");
    }

    /// <summary>
    /// Invariant culture with up to four decimals, so 2.5 prints "2.5", 3 prints "3" and 1.23456
    /// prints "1.2346".
    /// </summary>
    private static string Fmt(double v) => v.ToString("0.####",
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Brings control back after an option; options can be chosen before any click, and then this
    /// falls back to the first-corner prompt.
    /// </summary>
    private void PromptOpposite()
    {
        _step = _corner is null ? Step.FirstCorner : Step.OppositeCorner;
        ExpectsNumericText = false;
        ExpectsFreeText = false;
        Prompt = _corner is null
            ? "Chỉ góc thứ nhất của khung chữ:"
            : "Chỉ góc đối diện hoặc [H=cao chữ/J=canh lề/L=giãn dòng/R=xoay/S=kiểu chữ/W=bề rộng/C=cột]:";
    }

    /// <summary>
    /// Clears the rubber band because the frame is finished, and switches the input to free text.
    /// </summary>
    private void PromptContent()
    {
        _step = Step.Content;
        ExpectsNumericText = false;
        ExpectsFreeText = true;
        RubberBandFrom = null;
        Prompt = _dongLenh
            ? "MText (từng dòng, Enter trống = xong):"
            : "Nhập nội dung (\\P hoặc | xuống dòng):";
    }

    /// <summary>
    /// Only the two corner steps accept points; any other step answers with a message and keeps
    /// waiting.
    /// </summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_step)
        {
            case Step.FirstCorner:
                _corner = point;
                RubberBandFrom = point;
                PromptOpposite();
                return CommandResult.Continue;
            // Trace: corners (10,20) and (50,5) give width 40, _pos (10,20) and frame height 15.
            case Step.OppositeCorner:
                var first = _corner!.Value;
                _width = Math.Abs(point.X - first.X);
                _pos = new Vec2(Math.Min(first.X, point.X), Math.Max(first.Y, point.Y));
                _oppositeCorner = point;
                _frameHeight = Math.Abs(point.Y - first.Y);
                // Column defaults are applied here because the dynamic default needs the frame
                // height just measured.
                ApplyDefaultColumnMode(ctx, _frameHeight);
                PromptContent();
                return CommandResult.Continue;
            default:
                ctx.Msg("MTEXT: bước này cần chữ, không phải một điểm.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// At the content step, line mode with gathered lines creates the text; an empty Enter
    /// otherwise cancels the whole command.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_step == Step.Content)
        {
            if (_dongLenh && _dong.Count > 0)
                return Create(string.Join("\\P", _dong), ctx);
            ctx.Msg("MTEXT: chưa nhập nội dung.");
            return CommandResult.Cancelled;
        }
        // Column prompts take their defaults (N, then M), the line-spacing prompts take theirs,
        // justify takes TL, and every other step, the corner prompts included, cancels.
        return _step switch
        {
            Step.AskColumnMode or Step.AskColumnHeightMode => ColumnOption("", ctx),
            Step.AskLineSpacingType or Step.AskLineSpacing => OnText("", ctx),
            Step.AskJustify => OnText("TL", ctx),
            _ => CommandResult.Cancelled
        };
    }

    /// <summary>
    /// Maps the justification to an anchor on the frame. For corners (10,20) and (50,5) with
    /// Center/Middle, this gives (30,12.5). Any vertical value other than Bottom or Middle,
    /// Baseline included, gives the top edge.
    /// </summary>
    private static Vec2 DiemBamTrenKhung(Vec2 a, Vec2 b, TextJustify ngang,
        TextVerticalJustify doc)
    {
        double x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X);
        double y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
        double x = ngang switch
        {
            TextJustify.Center => (x0 + x1) / 2,
            TextJustify.Right => x1,
            _ => x0
        };
        double y = doc switch
        {
            TextVerticalJustify.Bottom => y0,
            TextVerticalJustify.Middle => (y0 + y1) / 2,
            _ => y1
        };
        return new Vec2(x, y);
    }

    /// <summary>
    /// The trimmed copy is used for parsing options, while content steps keep the raw text so
    /// spacing is preserved.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        switch (_step)
        {
            case Step.Content:
                // A blank content entry acts like Enter: it finishes in line mode and cancels
                // otherwise.
                if (input.Length == 0) return OnEnter(ctx);
                if (_dongLenh)
                {
                    // từng dòng: không Trim
                    _dong.Add(text!);
                    Prompt = "MText (từng dòng, Enter trống = xong):";
                    return CommandResult.Continue;
                }
                // In single-entry mode the first non-blank text creates the entity at once.
                return Create(text!, ctx);

            case Step.AskHeight:
                // Zero, negative or unparsable heights re-prompt without leaving the step.
                if (!NumberInput.TryParse(input, out double h) || h <= 0)
                { ctx.Msg("MTEXT: cao chữ phải là số dương."); return CommandResult.Continue; }
                _height = h;
                ctx.Msg("MTEXT: cao chữ = " + Fmt(_height));
                PromptOpposite();
                return CommandResult.Continue;
            // Unlike the other options, an accepted width leads straight to content and skips the
            // opposite-corner prompt.
            case Step.AskWidth:
                if (!NumberInput.TryParse(input, out double w) || w < 0)
                { ctx.Msg("MTEXT: bề rộng phải là số không âm (0 = không ngắt dòng)."); return CommandResult.Continue; }
                _width = w;
                ctx.Msg("MTEXT: bề rộng = " + Fmt(_width));
                PromptContent();
                return CommandResult.Continue;
            case Step.AskLineSpacingType:
                // Empty input, A, ATLEAST or "AT LEAST" all mean at-least spacing.
                if (input.Length == 0 || Key(input, "A", "ATLEAST")
                    || input.Equals("AT LEAST", StringComparison.OrdinalIgnoreCase))
                    _gianDongDung = false;
                else if (Key(input, "E", "EXACTLY")) _gianDongDung = true;
                else
                { ctx.Msg("MTEXT: kiểu giãn dòng chỉ nhận A (ít nhất) hoặc E (đúng)."); return CommandResult.Continue; }
                _step = Step.AskLineSpacing;
                ExpectsNumericText = true;
                Prompt = "Hệ số giãn dòng (nx) hoặc khoảng cách (mm) <" + Fmt(_lineSpacing) + "x>:";
                return CommandResult.Continue;
            case Step.AskLineSpacing:
                if (input.Length == 0)
                {
                    ctx.Msg($"MTEXT: giãn dòng {(_gianDongDung ? "đúng" : "ít nhất")} = {Fmt(_lineSpacing)}x");
                    PromptOpposite();
                    return CommandResult.Continue;
                }
                // A trailing x marks a factor; otherwise the number is a distance in mm. For
                // example, 6 with text height 2.5 becomes 6/(1.2*2.5) = 2x, and "1.5x" stays 1.5.
                bool theoHeSo = input.EndsWith("x", StringComparison.OrdinalIgnoreCase);
                string soLs = theoHeSo ? input[..^1].Trim() : input;
                if (!NumberInput.TryParse(soLs, out double ls) || ls <= 0)
                { ctx.Msg("MTEXT: giãn dòng nhận hệ số dạng 1.5x hoặc khoảng cách (mm) dương."); return CommandResult.Continue; }
                // The mm conversion uses the height in force now; a later height change does not
                // recompute it.
                _lineSpacing = theoHeSo ? ls : ls / (1.2 * _height);   // đổi mm ra hệ số
                ctx.Msg($"MTEXT: giãn dòng {(_gianDongDung ? "đúng" : "ít nhất")} = {Fmt(_lineSpacing)}x"
                       + (theoHeSo ? "" : " (khoảng cách " + Fmt(ls) + " mm)"));
                PromptOpposite();
                return CommandResult.Continue;
            case Step.AskRotation:
                if (!NumberInput.TryParse(input, out double rot))
                { ctx.Msg("MTEXT: góc xoay phải là số."); return CommandResult.Continue; }
                _rotationDeg = rot;
                ctx.Msg("MTEXT: góc xoay = " + Fmt(_rotationDeg) + "°");
                PromptOpposite();
                return CommandResult.Continue;
            case Step.AskStyle:
                if (input.Length == 0)
                { ctx.Msg("MTEXT: nhập tên kiểu chữ."); return CommandResult.Continue; }
                // SetCurrent changes the document's current style, not just this command, and the
                // height is then re-resolved for that style.
                if (!ctx.Document.TextStyles.SetCurrent(input))
                { ctx.Msg("MTEXT: chưa có kiểu chữ \"" + input + "\" — dùng STYLE để tạo trước."); return CommandResult.Continue; }
                _height = TextSizeCommand.ResolveNewTextHeight(ctx);
                ctx.Msg("MTEXT: kiểu chữ = \"" + (ctx.Document.TextStyles.CurrentStyleName ?? "Standard")
                       + "\", cao chữ " + Fmt(_height));
                PromptOpposite();
                return CommandResult.Continue;
            case Step.AskJustify:
                // Enter ở đây = giữ TL
                if (input.Length == 0) return OnEnter(ctx);
                // TryParseJustify sets both the horizontal and the vertical part, which
                // DiemBamTrenKhung later uses.
                if (!TryParseJustify(input, out var just, out var vjust))
                { ctx.Msg("MTEXT: mã canh lề TL/TC/TR/ML/MC/MR/BL/BC/BR."); return CommandResult.Continue; }
                _justify = just;
                _vertical = vjust;
                ctx.Msg("MTEXT: canh lề = " + input.ToUpperInvariant());
                PromptOpposite();
                return CommandResult.Continue;
            case Step.AskColumnMode:
            case Step.AskColumnTotalWidth:
            case Step.AskColumnCount:
            case Step.AskColumnGutter:
            case Step.AskColumnHeight:
            case Step.AskColumnWidth:
            case Step.AskColumnHeightMode:
                return ColumnOption(input, ctx);
        }
        // Any other step, in practice the two corner prompts, reads the text as an option letter
        // or word.
        return CornerOption(input, ctx);
    }

    /// <summary>
    /// The setting's value selects the default: 0 means no columns, 1 means automatic count with
    /// height 0, and anything else means automatic count with the column height equal to the frame
    /// height.
    /// </summary>
    private void ApplyDefaultColumnMode(CommandContext ctx, double frameHeight)
    {
        if (_columnModeExplicit) return;
        switch (MtextcolumnCommand.ResolveEnabled(ctx.Settings))
        {
            case 0:
                _columnCount = 1;
                _columnHeight = 0;
                break;
            case 1:
                _columnCount = 0;
                _columnHeight = 0;
                break;
            default:
                _columnCount = 0;
                _columnHeight = frameHeight;
                break;
        }
    }

    private CommandResult CornerOption(string s, CommandContext ctx)
    {
        // Empty text goes to OnEnter, which cancels at the corner prompts.
        if (s.Length == 0) return OnEnter(ctx);
        if (Key(s, "H", "HEIGHT"))
        {
            _step = Step.AskHeight;
            ExpectsNumericText = true;
            Prompt = "Cao chữ <" + Fmt(_height) + ">:";
            return CommandResult.Continue;
        }
        if (Key(s, "J", "JUSTIFY"))
        {
            _step = Step.AskJustify;
            Prompt = "Canh lề [TL/TC/TR/ML/MC/MR/BL/BC/BR] <TL>:";
            return CommandResult.Continue;
        }
        if (Key(s, "L", "LINESPACING"))
        {
            _step = Step.AskLineSpacingType;
            ExpectsNumericText = false;
            Prompt = "Kiểu giãn dòng [A=ít nhất/E=đúng] <" + (_gianDongDung ? "E" : "A") + ">:";
            return CommandResult.Continue;
        }
        if (Key(s, "R", "ROTATION"))
        {
            _step = Step.AskRotation;
            ExpectsNumericText = true;
            Prompt = "Góc xoay <" + Fmt(_rotationDeg) + ">:";
            return CommandResult.Continue;
        }
        if (Key(s, "S", "STYLE"))
        {
            _step = Step.AskStyle;
            Prompt = "Tên kiểu chữ <" + (ctx.Document.TextStyles.CurrentStyleName ?? "Standard") + ">:";
            return CommandResult.Continue;
        }
        if (Key(s, "W", "WIDTH"))
        {
            _step = Step.AskWidth;
            ExpectsNumericText = true;
            Prompt = "Bề rộng khung (0 = không ngắt dòng) <" + Fmt(_width) + ">:";
            return CommandResult.Continue;
        }
        if (Key(s, "C", "COLUMNS"))
        {
            _step = Step.AskColumnMode;
            ExpectsNumericText = false;
            Prompt = "Kiểu cột [S=tĩnh/D=động/N=bỏ cột] <N>:";
            return CommandResult.Continue;
        }
        ctx.Msg("MTEXT: chỉ góc đối diện, hoặc H / J / L / R / S / W / C.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Static path: total width, count, gutter, height, then a derived per-column width. Dynamic
    /// path: height mode, column width, gutter, then height unless auto. Both end at content, and N
    /// returns to the corner prompt.
    /// </summary>
    private CommandResult ColumnOption(string s, CommandContext ctx)
    {
        switch (_step)
        {
            case Step.AskColumnMode:
                // Empty input takes the default N, which resets the count to 1 and clears the
                // gutter and height.
                if (s.Length == 0 || Key(s, "N", "NONE")) {
                    _columnCount = 1;
                    _columnGutter = 0;
                    _columnHeight = 0;
                    _columnModeExplicit = true;
                    ctx.Msg("MTEXT: bỏ chia cột.");
                    PromptOpposite();
                    return CommandResult.Continue;
                }
                // Count 0 marks dynamic columns, whose number depends on how much text there is.
                if (Key(s, "D", "DYNAMIC")) {
                    _columnCount = 0;
                    _columnModeExplicit = true;
                    _step = Step.AskColumnHeightMode;
                    ExpectsNumericText = false;
                    Prompt = "Chiều cao cột [A=tự động/M=tự đặt] <M>:";
                    return CommandResult.Continue;
                }
                if (Key(s, "S", "STATIC"))
                {
                    _columnModeExplicit = true;
                    _step = Step.AskColumnTotalWidth;
                    ExpectsNumericText = true;
                    Prompt = "Tổng bề rộng các cột:";
                    return CommandResult.Continue;
                }
                ctx.Msg("MTEXT: kiểu cột chỉ nhận S / D / N.");
                return CommandResult.Continue;
            case Step.AskColumnTotalWidth:
                if (!NumberInput.TryParse(s, out double total) || total <= 0)
                {
                    ctx.Msg("MTEXT: tổng bề rộng phải là số dương.");
                    return CommandResult.Continue;
                }
                _columnTotalWidth = total;
                _step = Step.AskColumnCount;
                Prompt = "Số cột:";
                return CommandResult.Continue;
            case Step.AskColumnHeightMode:
                // Empty input takes the default M, so a column height is asked after the gutter.
                if (s.Length == 0 || Key(s, "M", "MANUAL")) {
                    _columnAutoHeight = false;
                    _step = Step.AskColumnWidth;
                    ExpectsNumericText = true;
                    Prompt = "Bề rộng một cột:";
                    return CommandResult.Continue;
                }
                if (Key(s, "A", "AUTO"))
                {
                    _columnAutoHeight = true;
                    _step = Step.AskColumnWidth;
                    ExpectsNumericText = true;
                    Prompt = "Bề rộng một cột:";
                    return CommandResult.Continue;
                }
                ctx.Msg("MTEXT: chiều cao cột chỉ nhận A (tự động) hoặc M (tự đặt).");
                return CommandResult.Continue;
            case Step.AskColumnWidth:
                if (!NumberInput.TryParse(s, out double col) || col <= 0)
                {
                    ctx.Msg("MTEXT: bề rộng cột phải là số dương.");
                    return CommandResult.Continue;
                }
                // In the dynamic flow, the single-column width becomes the wrap width directly.
                _width = col;
                _step = Step.AskColumnGutter;
                Prompt = "Bề rộng rãnh giữa hai cột:";
                return CommandResult.Continue;
            case Step.AskColumnCount:
                // Whole numbers only, at least 1, so a single static column is allowed.
                if (!int.TryParse(s.Trim(), out int count) || count < 1)
                {
                    ctx.Msg("MTEXT: số cột phải là số nguyên ≥ 1.");
                    return CommandResult.Continue;
                }
                _columnCount = count;
                _step = Step.AskColumnGutter;
                Prompt = "Bề rộng rãnh giữa hai cột:";
                return CommandResult.Continue;
            case Step.AskColumnGutter:
                if (!NumberInput.TryParse(s, out double gutter) || gutter < 0)
                {
                    ctx.Msg("MTEXT: bề rộng rãnh phải là số không âm.");
                    return CommandResult.Continue;
                }
                _columnGutter = gutter;
                if (_columnAutoHeight) {
                    _columnHeight = 0;
                    ctx.Msg($"MTEXT: cột động cao tự động, mỗi cột rộng {Fmt(_width)}, rãnh {Fmt(_columnGutter)}.");
                    PromptContent();
                    return CommandResult.Continue;
                }
                _step = Step.AskColumnHeight;
                Prompt = "Chiều cao cột:";
                return CommandResult.Continue;
            case Step.AskColumnHeight:
                if (!NumberInput.TryParse(s, out double height) || height <= 0)
                {
                    ctx.Msg("MTEXT: chiều cao cột phải là số dương.");
                    return CommandResult.Continue;
                }
                _columnHeight = height;
                // For dynamic columns, the width was already set at the column-width step, so only
                // a message follows.
                if (_columnCount == 0) {
                    ctx.Msg($"MTEXT: cột động, mỗi cột rộng {Fmt(_width)}, rãnh {Fmt(_columnGutter)}, cao {Fmt(_columnHeight)} — số cột theo lượng chữ.");
                    PromptContent();
                    return CommandResult.Continue;
                }
                // Trace: total 100, gutter 5 and 3 columns give 100 - 10 = 90, so each column is
                // 30 wide; a result of 0 or less restarts at the total-width prompt.
                var totalGap = _columnTotalWidth - (_columnGutter * (_columnCount - 1));
                if (totalGap <= 0)
                {
                    ctx.Msg("MTEXT: rãnh rộng quá, không còn chỗ cho cột nào.");
                    _step = Step.AskColumnTotalWidth;
                    Prompt = "Tổng bề rộng các cột:";
                    return CommandResult.Continue;
                }
                _width = totalGap / _columnCount;
                ctx.Msg($"MTEXT: {_columnCount} cột, mỗi cột rộng {Fmt(_width)}, rãnh {Fmt(_columnGutter)}, cao {Fmt(_columnHeight)}.");
                PromptContent();
                return CommandResult.Continue;
        }
        // Reached only for steps with no case above; it keeps waiting without a message.
        return CommandResult.Continue;
    }

    /// <summary>
    /// Returns false, with Left/Baseline in the outputs, unless the trimmed code is exactly two
    /// characters; TextJustifyCode decides the rest.
    /// </summary>
    public static bool TryParseJustify(string code,
        out TextJustify justify, out TextVerticalJustify vertical)
    {
        justify = TextJustify.Left;
        vertical = TextVerticalJustify.Baseline;
        string input = (code ?? "").Trim();
        if (input.Length != 2) return false;
        return TextJustifyCode.TryParse(input, out justify, out vertical);
    }

    /// <summary>
    /// Matches the whole input against either the one-letter key or the full word, ignoring case.
    /// </summary>
    private static bool Key(string input, string letter, string word) =>
        input.Equals(letter, StringComparison.OrdinalIgnoreCase)
        || input.Equals(word, StringComparison.OrdinalIgnoreCase);

    // ---- IInPlaceTextEdit ----

    public InPlaceTextFrame? InPlaceEdit
        => _step != Step.Content || _dongLenh
            ? null
            : new InPlaceTextFrame(_pos ?? _corner ?? Vec2.Zero, _width,
                _frameHeight, _height, _rotationDeg, _justify, _lineSpacing,
                "", true, _columnCount, _styleName ?? "");

    /// <summary>
    /// NaN and infinity are refused. Other values are raised to at least the text height, or 0.001,
    /// so width 1 with height 2.5 becomes 2.5.
    /// </summary>
    public bool TrySetInPlaceWidth(double widthMm)
    {
        // Chi dung khi khung da xong (buoc noi dung); sua giua chung se lam meo neo goc.
        if (_step != Step.Content || _dongLenh
            || double.IsNaN(widthMm) || double.IsInfinity(widthMm))
            return false;
        _width = Math.Max(widthMm, Math.Max(_height, 0.001));
        return true;
    }

    /// <summary>
    /// Blank names are refused and the name is trimmed; unlike the width setter, this one does not
    /// check line mode.
    /// </summary>
    public bool TrySetInPlaceStyle(string styleName)
    {
        if (_step != Step.Content || string.IsNullOrWhiteSpace(styleName)) return false;
        _styleName = styleName.Trim();
        return true;
    }

    /// <summary>
    /// Null or non-positive height and spacing are ignored, as is a null justify; only the
    /// horizontal justification can change here.
    /// </summary>
    public bool TrySetInPlaceFormat(double? textHeightMm, TextJustify? justify,
        double? lineSpacingFactor)
    {
        if (_step != Step.Content) return false;
        if (textHeightMm is > 0) _height = textHeightMm.Value;
        if (justify is { } inJustify) _justify = inJustify;
        if (lineSpacingFactor is > 0) _lineSpacing = lineSpacingFactor.Value;
        return true;
    }

    /// <summary>
    /// Null or negative values leave each field unchanged; a count of 0 or more also marks the
    /// column mode as explicit.
    /// </summary>
    public bool TrySetInPlaceColumns(int? count, double? gutterMm, double? columnHeightMm)
    {
        if (_step != Step.Content) return false;
        if (count is >= 0) {
            _columnCount = count.Value;
            _columnModeExplicit = true;
        }
        if (gutterMm is >= 0) _columnGutter = gutterMm.Value;
        if (columnHeightMm is >= 0) _columnHeight = columnHeightMm.Value;
        return true;
    }

    private CommandResult Create(string raw, CommandContext ctx)
    {
        // With both corners known, the anchor follows the chosen justification; otherwise it falls
        // back to the top-left, then the first corner, then the origin.
        var pos = _oppositeCorner is { } opposite && _corner is { } corner
            ? DiemBamTrenKhung(corner, opposite, _justify, _vertical)
            : _pos ?? _corner ?? Vec2.Zero;
        var text = new CadText
        {
            Position = pos,
            VerticalJustify = _vertical,
            Content = MTextFormat.MapText(
                CadText.NormalizeLineBreaks(raw),
                s => TextallcapsCommand.ApDungNeuBat(s, ctx.Settings)),
            Height = _height,
            WrapWidthMm = _width,
            LineSpacingFactor = _lineSpacing,
            RotationDeg = _rotationDeg,
            Justify = _justify,
            ColumnCount = _columnCount,
            ColumnGutterMm = _columnGutter,
            ColumnHeightMm = _columnHeight,
            StyleName = _styleName ?? ctx.Document.TextStyles.CurrentStyleName ?? "",
            LayerId = TextlayerCommand.ResolveTextLayerId(ctx),
            LevelId = ctx.Document.ActiveLevelId,
            IsMultiline = true
        };
        // The current color and linetype are applied before the entity is added, so the undo entry
        // records the final entity.
        ColorCommand.ApplyCurrentColor(text, ctx);
        LinetypeCommand.ApplyCurrentLinetype(text, ctx);
        ctx.AddWithUndo(text, "MTEXT");
        return CommandResult.Completed;
    }
}
