/*
 * Runs the STYLE command as a prompt machine keyed on _phase. Start resets state and asks for a
 * style name. Each Enter or text answer is then routed to one of two paths: a one-line option
 * (list, set current, save, or key=value edit of the current style) or a step dialog that asks, in
 * turn, for font, height, width, oblique, backwards, upside-down and vertical. The step dialog
 * edits a copy held in _nhap and writes it to the document's text-style library only in ChotNhap,
 * which also makes that style current. The static helpers parse heights, numbers, flags and
 * key=value tokens and are shared by both paths. Most rejected answers print a message and return
 * Continue with _phase unchanged, so the same question is asked again.
 */
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Text;

namespace GalbeLix.Core.Commands;

/// <summary>
/// STYLE text-style manager command. Named styles decouple text placement
/// (the current style supplies the height default) from text authoring.
/// </summary>
public sealed class StyleCommand : CadCommandBase
{
    public override string Name => "STYLE";

    /// <summary>
    /// The first five phases serve the one-line options. StepAnswer moves from Font through
    /// Vertical in the order they are declared here.
    /// </summary>
    private enum Phase { Option, SaveName, SaveHeight, CurrentName, ListPattern,
        // Step dialog.
        Font, Height, Width, Oblique, Backwards, UpsideDown, Vertical,
    }

    /// <summary>
    /// Decides how OnEnter and OnText read the next answer. Each Begin* method and each StepAnswer
    /// case moves it forward, and Start puts it back to Option.
    /// </summary>
    private Phase _phase = Phase.Option;
    /// <summary>
    /// Carries the name from the SaveHeight prompt to Save. OnText dereferences it with ! because
    /// only BeginSaveHeightPrompt enters SaveHeight, and it sets the name first.
    /// </summary>
    private string? _pendingName;

    // Nhap dang chinh (step dialog). Luu mot lan o buoc cuoi.
    private TextStyleDefinition? _nhap;
    /// <summary>
    /// True when the name was absent from the library at BeginStyleSteps time; it only changes the
    /// wording of the final message in ChotNhap.
    /// </summary>
    private bool _kieuMoi;

    /// <summary>AutoCAD-style parameter keys.</summary>
    private static readonly Dictionary<string, string> ParameterKeys =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["H"] = "chiều cao chữ (mm)",
            ["CAO"] = "chiều cao chữ (mm)",
            ["F"] = "tên tệp phông (.ttf/.shx), rỗng = phông mặc định",
            ["FONT"] = "tên tệp phông (.ttf/.shx), rỗng = phông mặc định",
            ["W"] = "hệ số bề ngang chữ (1 = không co giãn)",
            ["WF"] = "hệ số bề ngang chữ (1 = không co giãn)",
            ["O"] = "độ nghiêng chữ (độ, -85..85)",
            ["OB"] = "độ nghiêng chữ (độ, -85..85)",
            ["B"] = "chữ ngược [1/0]",
            ["U"] = "chữ lộn ngược [1/0]",
        };

    public override void Start(CommandContext ctx)
    {
        // Every per-run field and input hint is cleared, so nothing left from an earlier run
        // steers the first answer.
        _phase = Phase.Option;
        _pendingName = null;
        _nhap = null;
        _kieuMoi = false;
        ExpectsNumericText = false;
        ExpectsFreeText = false;
        // The default in angle brackets is the effective current style; pressing Enter here opens
        // the step dialog for that style.
        Prompt = $"Tên kiểu chữ hoặc [?] <{TenMacDinh(ctx)}>:";
        ctx.Msg("STYLE");
    }

    private static string TenMacDinh(CommandContext ctx)
        => TextStyleCurrent.Effective(ctx.Document, ctx.Settings);

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_phase)
        {
            // In Option phase, Enter edits the effective current style through the step dialog
            // instead of ending the command.
            case Phase.Option: return BeginStyleSteps(TenMacDinh(ctx), ctx);
            // Enter at the list prompt lists every style, as if "*" had been typed.
            case Phase.ListPattern: return List(ctx);
            case Phase.Font: case Phase.Height: case Phase.Width:
            case Phase.Oblique: case Phase.Backwards: case Phase.UpsideDown:
            case Phase.Vertical:
                return StepAnswer("", ctx); // Enter = giữ giá trị hiện tại
            // Enter at the SaveName, SaveHeight or CurrentName prompts cancels the command.
            default: return CommandResult.Cancelled;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var v = text.Trim();
        // Whitespace-only text behaves exactly like Enter, so a step keeps its current value and
        // the option prompt opens the step dialog.
        if (string.IsNullOrEmpty(v)) return OnEnter(ctx);

        return _phase switch
        {
            Phase.SaveName => BeginSaveHeight(v, ctx),
            Phase.SaveHeight => Save(_pendingName!, v, ctx),
            Phase.CurrentName => SetCurrent(v, ctx),
            Phase.ListPattern => List(ctx, v),
            Phase.Font or Phase.Height or Phase.Width or Phase.Oblique
                or Phase.Backwards or Phase.UpsideDown or Phase.Vertical
                => StepAnswer(v, ctx),
            _ => ParseOption(v, ctx),
        };
    }

    // ---- Step dialog ------------------------------------------------------
    // Phông → Cao chữ → Rộng → Nghiêng → Ngược → Lộn ngược → Dọc. Enter giữ
    // nguyên; đáp sai thì hỏi lại cùng câu.
    private CommandResult BeginStyleSteps(string name, CommandContext ctx)
    {
        // An empty name becomes Standard, the same name List shows when the library lacks it.
        name = name.Trim();
        if (name.Length == 0) name = "Standard";

        var library = ctx.Document.TextStyles;
        // Editing a clone of an existing style leaves the library untouched until ChotNhap. A new
        // name starts with HeightMm 0, which the height prompt presents as "ask each time".
        _kieuMoi = !library.Styles.TryGetValue(name, out var existing);
        _nhap = existing?.Clone() ?? new TextStyleDefinition
        {
            Name = name,
            HeightMm = 0,
        };
        if (_kieuMoi) ctx.Msg("Kiểu chữ mới.");

        _phase = Phase.Font;
        ExpectsNumericText = false;
        // The font step takes free text because a file name is not a number; the numeric hint is
        // switched on from the height step onward.
        ExpectsFreeText = true;
        Prompt = $"Tên tệp phông (.ttf/.shx) <"
            + $"{(string.IsNullOrEmpty(_nhap.FontName) ? "mặc định" : _nhap.FontName)}>:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Formats with up to three decimals in invariant culture, e.g. 2.5 → "2.5", 3.0 → "3", 1.23456
    /// → "1.235".
    /// </summary>
    private static string So(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Each case applies a non-empty answer, advances _phase and sets the next prompt with the
    /// current value as its default. An empty answer skips straight to the next step. A rejected
    /// answer returns before _phase changes, so the same question repeats.
    /// </summary>
    private CommandResult StepAnswer(string input, CommandContext ctx)
    {
        var s = _nhap!;
        switch (_phase)
        {
            case Phase.Font:
                if (input.Length > 0) s.FontName = input;
                _phase = Phase.Height;
                ExpectsFreeText = false;
                ExpectsNumericText = true;
                Prompt = $"Cao chữ (0 = hỏi mỗi lần) <{So(s.HeightMm)}>:";
                return CommandResult.Continue;

            case Phase.Height:
                if (input.Length > 0)
                {
                    // Zero is accepted here and stored as "ask each time", while the Save path and
                    // H= require a height above zero.
                    if (!TryNumber(input, out var h) || h < 0)
                    { ctx.Msg("STYLE: cao chữ phải là số không âm (0 = hỏi mỗi lần)."); return CommandResult.Continue; }
                    s.HeightMm = h;
                }
                _phase = Phase.Width;
                Prompt = $"Hệ số rộng <{So(s.WidthFactor)}>:";
                return CommandResult.Continue;

            case Phase.Width:
                if (input.Length > 0)
                {
                    if (!TryNumber(input, out var w) || w <= 0)
                    { ctx.Msg("STYLE: hệ số rộng phải là số dương."); return CommandResult.Continue; }
                    s.WidthFactor = w;
                }
                _phase = Phase.Oblique;
                Prompt = $"Góc nghiêng <{So(s.ObliqueAngleDeg)}>:";
                return CommandResult.Continue;

            case Phase.Oblique:
                if (input.Length > 0)
                {
                    // Uses the same -85..85 degree range that ApplyParameter enforces for O=.
                    if (!TryNumber(input, out var o) || o is < -85 or > 85)
                    { ctx.Msg("STYLE: góc nghiêng phải là số trong khoảng -85 tới 85 độ."); return CommandResult.Continue; }
                    s.ObliqueAngleDeg = o;
                }
                _phase = Phase.Backwards;
                // The numeric hint is turned off because the remaining steps expect Y/N-style
                // words.
                ExpectsNumericText = false;
                Prompt = $"Chữ ngược? [Y/N] <{(s.Backwards ? "Y" : "N")}>:";
                return CommandResult.Continue;

            case Phase.Backwards:
                if (input.Length > 0)
                {
                    // TryParseFlag accepts more than Y/N, e.g. 1, ON or TRUE.
                    if (!TryParseFlag(input, out var b)) { ctx.Msg("STYLE: trả lời Y hoặc N."); return CommandResult.Continue; }
                    s.Backwards = b;
                }
                _phase = Phase.UpsideDown;
                Prompt = $"Chữ lộn ngược? [Y/N] <{(s.UpsideDown ? "Y" : "N")}>:";
                return CommandResult.Continue;

            case Phase.UpsideDown:
                if (input.Length > 0)
                {
                    if (!TryParseFlag(input, out var u)) { ctx.Msg("STYLE: trả lời Y hoặc N."); return CommandResult.Continue; }
                    s.UpsideDown = u;
                }
                _phase = Phase.Vertical;
                // The default is fixed at N because this step never stores a value on the style.
                Prompt = $"Chữ dọc? [Y/N] <N>:";
                return CommandResult.Continue;

            case Phase.Vertical:
                // Chữ dọc: nhận đáp án nhưng không lưu cờ nào — nói rõ thay
                // vì im lặng.
                if (input.Length > 0)
                {
                    if (!TryParseFlag(input, out var dung))
                    { ctx.Msg("STYLE: trả lời Y hoặc N."); return CommandResult.Continue; }
                    if (dung) ctx.Msg("STYLE: chữ dọc chưa hỗ trợ — giữ chữ ngang.");
                }
                // Any valid or empty answer at this last step ends the dialog.
                return ChotNhap(ctx);

            default:
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Saves the whole draft in one call and then makes it current, so cancelling at any earlier
    /// step leaves both the library and the current style as they were.
    /// </summary>
    private CommandResult ChotNhap(CommandContext ctx)
    {
        var nhap = _nhap!;
        ctx.Document.TextStyles.Save(nhap);
        TextStyleCurrent.Set(ctx.Document, ctx.Settings, nhap.Name);
        ctx.Msg(
            $"Kiểu chữ \"{nhap.Name}\" {(_kieuMoi ? "đã tạo và" : "đã sửa,")} là kiểu hiện hành "
            + $"({(nhap.HeightMm > 0 ? "cao " + So(nhap.HeightMm) + " mm" : "cao chữ hỏi mỗi lần")}).");
        ctx.Msg("  " + DescribeDetails(nhap));
        ExpectsNumericText = false;
        ExpectsFreeText = false;
        // The draft is dropped now that the library holds it.
        _nhap = null;
        return CommandResult.Completed;
    }

    public override void OnCancel(CommandContext ctx)
    {
        // Hủy giữa dialog thì bỏ giá trị dở — thư viện chưa hề bị ghi.
        _nhap = null;
        // The input hints are cleared as in ChotNhap, so the next prompt does not inherit numeric
        // or free-text mode.
        ExpectsNumericText = false;
        ExpectsFreeText = false;
        base.OnCancel(ctx);
    }

    private CommandResult ParseOption(string input, CommandContext ctx)
    {
        // Both "?" and "??" open the pattern prompt instead of listing at once.
        if (input == "?" || input == "??")
        {
            _phase = Phase.ListPattern;
            Prompt = "Tên kiểu cần liệt kê <*>:";
            return CommandResult.Continue;
        }
        // Matches only exact uppercase L or LIST. A lowercase "l" is caught below by
        // TrySplitOption, while a lowercase "list" falls through and becomes a style name for the
        // step dialog.
        if (input is "L" or "LIST")
            return List(ctx);

        // H=3.5 / FONT=kenh11.ttf forms — applied to the current style.
        if (TryParseKeyValue(input, out var key, out var rest)
            && IsParameterKey(key))
            return SetCurrentParameter(key, rest, ctx);

        // A C, L or S option counts only when it is the whole input or is followed by whitespace.
        // "S Annotate 2.5" saves, but "Standard" or "Cao" is taken as a style name and opens the
        // step dialog.
        if (TrySplitOption(input, out var opt, out var remainder))
        {
            if (input.Length == 1 || char.IsWhiteSpace(input[1]))
            {
                return opt switch
                {
                    'L' => List(ctx),
                    'C' => string.IsNullOrEmpty(remainder) ? BeginCurrentNamePrompt(ctx) : SetCurrent(remainder, ctx),
                    'S' => ParseSaveRemainder(remainder, ctx),
                    _ => UnknownOption(ctx),
                };
            }
        }

        // Bare name: a new (or existing) style — step dialog.
        return BeginStyleSteps(input, ctx);
    }

    /// <summary>
    /// Save options in one line: <c>S Name 2.5</c>, <c>S Name H=3.5</c>,
    /// <c>S Name H=3.5 FONT=kenh11.ttf</c>, <c>S Name</c> → height prompt.
    /// </summary>
    private CommandResult ParseSaveRemainder(string remainder, CommandContext ctx)
    {
        // A bare "S" with nothing after it asks for the name at a separate prompt.
        if (string.IsNullOrEmpty(remainder))
            return BeginSaveNamePrompt(ctx);

        // Tokens split on single spaces. Known key=value tokens become pairs; everything else,
        // including an unknown key such as X=1, becomes part of the style name.
        var tokens = remainder.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var pairs = new List<(string Key, string Value)>();
        var plain = new List<string>();

        foreach (var token in tokens)
        {
            if (TryParseKeyValue(token, out var key, out var value)
                && IsParameterKey(key))
            {
                pairs.Add((key, value));
                continue;
            }
            plain.Add(token);
        }

        // Input made only of parameters, such as "S H=3.5", leaves no name, so Continue keeps the
        // prompt open.
        if (plain.Count == 0)
        {
            ctx.Msg("STYLE Save: cần tên text style.");
            return CommandResult.Continue;
        }

        // Trailing bare height number: "Name 2.5".
        if (plain.Count >= 2
            && TryParseHeight(plain[^1], out var heightMm))
        {
            // "S My Style 2.5" gives plain [My, Style, 2.5], so the name is "My Style" and the
            // height 2.5. A trailing 0 or a negative fails TryParseHeight and stays part of the
            // name, so "S Name 0" reaches the message at the end.
            var name = string.Join(' ', plain.GetRange(0, plain.Count - 1));
            var heightResult = Save(name, heightMm, ctx);
            // When pairs are present, the height is saved first and its result is discarded; the
            // command's outcome then comes from ApplyPairs.
            return pairs.Count == 0
                ? heightResult
                : ApplyPairs(name, pairs, ctx);
        }

        var nameOnly = string.Join(' ', plain);
        if (pairs.Count > 0)
        {
            // Create / extend the style, then apply every parameter.
            ctx.Document.TextStyles.Modify(nameOnly, _ => { });
            return ApplyPairs(nameOnly, pairs, ctx);
        }

        // A single-word name with no height or pairs moves on to the height prompt.
        if (plain.Count == 1)
            return BeginSaveHeightPrompt(plain[0], ctx);

        ctx.Msg("STYLE Save: cần tên và chiều cao (mm), ví dụ S Annotate 250.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Fetches the style through Modify for each pair and applies that pair with ApplyParameter.
    /// The first rejected pair prints its error and returns Continue, leaving later pairs
    /// unapplied. Completed is returned only when every pair passes.
    /// </summary>
    private static CommandResult ApplyPairs(string name,
        List<(string Key, string Value)> pairs, CommandContext ctx)
    {
        var library = ctx.Document.TextStyles;
        foreach (var (key, value) in pairs)
        {
            var style = library.Modify(name, _ => { });
            if (!ApplyParameter(style, key, value, out var shown, out var err))
            {
                ctx.Msg(err);
                return CommandResult.Continue;
            }
            ctx.Msg($"Text style {name}: {key.ToUpperInvariant()}={shown}.");
        }
        return CommandResult.Completed;
    }

    private CommandResult BeginSaveNamePrompt(CommandContext ctx)
    {
        _phase = Phase.SaveName;
        Prompt = "Tên text style để lưu:";
        return CommandResult.Continue;
    }

    private CommandResult BeginSaveHeight(string name, CommandContext ctx)
    {
        // A blank name re-asks without leaving SaveName.
        if (string.IsNullOrWhiteSpace(name))
        {
            ctx.Msg("STYLE Save: cần tên text style.");
            return CommandResult.Continue;
        }
        return BeginSaveHeightPrompt(name.Trim(), ctx);
    }

    private CommandResult BeginSaveHeightPrompt(string name, CommandContext ctx)
    {
        // The name is stored before the phase switch because OnText reads it in the SaveHeight
        // phase.
        _pendingName = name;
        _phase = Phase.SaveHeight;
        Prompt = $"Chiều cao text (mm) cho '{name}':";
        return CommandResult.Continue;
    }

    private CommandResult BeginCurrentNamePrompt(CommandContext ctx)
    {
        _phase = Phase.CurrentName;
        Prompt = "Tên text style làm current:";
        return CommandResult.Continue;
    }

    private static CommandResult UnknownOption(CommandContext ctx)
    {
        ctx.Msg("STYLE: dùng S (Save), L (List), C (Current), hoặc "
            + "F= W= O= B= U= H= cho kiểu hiện hành.");
        return CommandResult.Continue;
    }

    /// <summary>Tách chữ tùy chọn C/L/S và phần còn lại. False khi không phải tùy chọn.</summary>
    public static bool TrySplitOption(string input, out char option, out string remainder)
    {
        option = '\0';
        remainder = "";
        if (input.Length == 0) return false;
        var o = char.ToUpperInvariant(input[0]);
        if (o is not 'C' and not 'L' and not 'S') return false; // F/W/O/B/U/H: tham số
        option = o;
        // It does not check what follows the letter, so "Cx" still returns 'C'; ParseOption adds
        // the whitespace test. For example, "c  Annotate" gives 'C' and "Annotate".
        remainder = input.Length > 1 ? input[1..].TrimStart() : "";
        return true;
    }

    /// <summary>
    /// Parses in invariant culture only, so "2,5" is rejected here even where TryNumber would read
    /// it in the current culture. Zero and negative values return false but leave the parsed value
    /// in heightMm.
    /// </summary>
    public static bool TryParseHeight(string input, out double heightMm)
    {
        heightMm = 0;
        if (!double.TryParse(input.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out heightMm))
            return false;
        return heightMm > 0;
    }

    /// <summary>Key=value token. False when not in that shape.</summary>
    public static bool TryParseKeyValue(string input, out string key, out string value)
    {
        key = "";
        value = "";
        var eq = input.IndexOf('=');
        // A negative index (no '=') or zero (leading '=', as in "=3") both fail.
        if (eq <= 0) return false;
        key = input[..eq].Trim().ToUpperInvariant();
        // The value may be empty: "F=" yields an empty font name, which ApplyParameter stores as
        // the default font.
        value = input[(eq + 1)..].Trim();
        if (key.Length == 0) return false;
        // Keys must be letters or digits only, so "FONT NAME=x" is not a key=value token.
        foreach (var ch in key)
            if (!char.IsLetterOrDigit(ch)) return false;
        return true;
    }

    public static bool IsParameterKey(string key) => ParameterKeys.ContainsKey(key);

    public static CommandResult SetCurrentParameter(string key, string value,
        CommandContext ctx)
    {
        // The single parameter goes to the style returned by EnsureCurrent. A rejected value
        // prints the error and keeps the command open with Continue.
        var current = ctx.Document.TextStyles.EnsureCurrent();
        if (!ApplyParameter(current, key, value, out var shown, out var error))
        {
            ctx.Msg(error);
            return CommandResult.Continue;
        }
        ctx.Msg($"Text style {current.Name}: {key.ToUpperInvariant()}={shown}.");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Apply one parameter to a style. False sets <paramref name="error"/>.
    /// </summary>
    public static bool ApplyParameter(TextStyleDefinition style, string key,
        string value, out string shown, out string? error)
    {
        shown = "";
        error = null;
        // Matching runs after trim and uppercase, and each short key shares a case with its long
        // alias.
        switch (key.Trim().ToUpperInvariant())
        {
            case "CAO" or "H":
                if (!TryParseHeight(value, out var heightMm))
                {
                    error = "STYLE H=: chiều cao phải là số dương (mm).";
                    return false;
                }
                style.HeightMm = heightMm;
                shown = $"{heightMm:0.###} mm";
                return true;
            case "FONT" or "F":
                // Any text, including empty, is accepted as the font name without further checks.
                style.FontName = value;
                shown = value.Length == 0 ? "(phông mặc định)" : value;
                return true;
            case "WF" or "W":
                // Zero is rejected as well as negatives; 1 means no horizontal scaling.
                if (!TryNumber(value, out var wf) || wf <= 0)
                {
                    error = "STYLE W=: hệ số bề ngang phải là số dương.";
                    return false;
                }
                style.WidthFactor = wf;
                shown = wf.ToString("0.###", CultureInfo.InvariantCulture);
                return true;
            case "OB" or "O":
                if (!TryNumber(value, out var ob))
                {
                    error = "STYLE O=: độ nghiêng phải là một con số (độ).";
                    return false;
                }
                // -85..85: bên ngoài thì glyph biến dạng dở.
                if (ob is < -85 or > 85)
                {
                    error = "STYLE O=: độ nghiêng phải trong khoảng -85 tới 85 độ.";
                    return false;
                }
                style.ObliqueAngleDeg = ob;
                shown = ob.ToString("0.###", CultureInfo.InvariantCulture) + "°";
                return true;
            case "B":
                if (!TryParseFlag(value, out var back))
                {
                    error = "STYLE B=: nhận 1/0, C/K, ON/OFF.";
                    return false;
                }
                style.Backwards = back;
                shown = back ? "1 (chữ ngược)" : "0";
                return true;
            case "U":
                if (!TryParseFlag(value, out var up))
                {
                    error = "STYLE U=: nhận 1/0, C/K, ON/OFF.";
                    return false;
                }
                style.UpsideDown = up;
                shown = up ? "1 (chữ lộn ngược)" : "0";
                return true;
            // Every key in ParameterKeys has a case above, so this branch is reached only when
            // ApplyParameter is called with some other key.
            default:
                error = $"STYLE: không nhận diện khoá '{key}'.";
                return false;
        }
    }

    /// <summary>Accepts 1/0, C/K, CO/KHONG, ON/OFF, Y/N, BAT/TAT, TRUE/FALSE.</summary>
    public static bool TryParseFlag(string input, out bool flag)
    {
        flag = false;
        // Input is trimmed and uppercased first, so " on " gives true and " Khong " gives false;
        // anything else fails without changing flag's default of false.
        switch (input.Trim().ToUpperInvariant())
        {
            case "1" or "C" or "CO" or "ON" or "Y" or "BAT" or "TRUE":
                flag = true;
                return true;
            case "0" or "K" or "KHONG" or "OFF" or "N" or "TAT" or "FALSE":
                flag = false;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Invariant culture is tried first so "2.5" reads the same everywhere. The current culture is
    /// the fallback, e.g. "2,5" where the comma is the decimal separator.
    /// </summary>
    private static bool TryNumber(string input, out double value)
    {
        var text = input.Trim();
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Parses the height text with TryParseHeight and hands the number to the double overload.
    /// </summary>
    public static CommandResult Save(string name, string heightText, CommandContext ctx)
    {
        if (!TryParseHeight(heightText, out var heightMm))
        {
            ctx.Msg("STYLE Save: chiều cao phải là số dương (mm).");
            return CommandResult.Continue;
        }
        return Save(name, heightMm, ctx);
    }

    public static CommandResult Save(string name, double heightMm, CommandContext ctx)
    {
        // Name and height are checked again here because ParseSaveRemainder calls this overload
        // directly.
        name = name.Trim();
        if (name.Length == 0)
        {
            ctx.Msg("STYLE Save: cần tên text style.");
            return CommandResult.Continue;
        }
        if (heightMm <= 0)
        {
            ctx.Msg("STYLE Save: chiều cao phải là số dương (mm).");
            return CommandResult.Continue;
        }

        ctx.Document.TextStyles.Save(name, heightMm);
        // The height is printed with default double formatting rather than So.
        ctx.Msg($"Text style đã lưu: {name} ({heightMm} mm).");
        return CommandResult.Completed;
    }

    public static CommandResult SetCurrent(string name, CommandContext ctx)
    {
        name = name.Trim();
        if (name.Length == 0)
        {
            ctx.Msg("STYLE Current: cần tên text style.");
            return CommandResult.Continue;
        }
        if (!ctx.Document.TextStyles.Styles.ContainsKey(name))
        {
            ctx.Msg($"STYLE: không có text style '{name}'. Gõ L để xem danh sách.");
            // An unknown name ends the command with Completed after the message, instead of asking
            // again.
            return CommandResult.Completed;
        }

        TextStyleCurrent.Set(ctx.Document, ctx.Settings, name);
        // The style is read back from the library after Set, so the report shows what is actually
        // current.
        var style = ctx.Document.TextStyles.CurrentStyle;
        ctx.Msg($"Text style current: {name} ({style.HeightMm} mm).");
        ctx.Msg("  " + DescribeDetails(style));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Uses the same key letters that ApplyParameter accepts, formatted in invariant culture with
    /// up to three decimals.
    /// </summary>
    public static string DescribeDetails(TextStyleDefinition style)
        => $"F={(string.IsNullOrEmpty(style.FontName) ? "(mặc định)" : style.FontName)} "
           + $"W={style.WidthFactor.ToString("0.###", CultureInfo.InvariantCulture)} "
           + $"O={style.ObliqueAngleDeg.ToString("0.###", CultureInfo.InvariantCulture)}° "
           + $"B={(style.Backwards == true ? 1 : 0)} U={(style.UpsideDown == true ? 1 : 0)}";

    public static CommandResult List(CommandContext ctx) => List(ctx, "*");

    /// <summary>AutoCAD-style wildcard: name, *, ?.</summary>
    public static CommandResult List(CommandContext ctx, string pattern)
    {
        var library = ctx.Document.TextStyles;
        // A blank pattern becomes "*".
        var name = string.IsNullOrWhiteSpace(pattern) ? "*" : pattern.Trim();
        var current = TextStyleCurrent.Effective(ctx.Document, ctx.Settings);

        var all = library.Styles.Values
            .ToList();
        // Standard is added only to this listing, not to the library, so it appears even when no
        // style of that name has been saved.
        if (!library.Styles.ContainsKey("Standard"))
            all.Add(new TextStyleDefinition { Name = "Standard", HeightMm = 0 });

        // Filtered by the wildcard pattern and sorted case-insensitively by name.
        var styles = all
            .Where(s => MatchesPattern(s.Name, name))
            .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (styles.Count == 0)
        {
            ctx.Msg($"STYLE: không có kiểu chữ nào khớp \"{name}\".");
            return CommandResult.Completed;
        }

        ctx.Msg($"Text styles ({styles.Count}):");
        foreach (var s in styles)
        {
            // The current style is marked by a case-insensitive name comparison.
            var marker = string.Equals(s.Name, current, StringComparison.OrdinalIgnoreCase) ? " *" : "";
            var height = s.HeightMm > 0 ? $"{So(s.HeightMm)} mm" : "0 (hỏi mỗi lần)";
            ctx.Msg($"  {s.Name} — {height}{marker}");
            ctx.Msg($"      {DescribeDetails(s)}");
        }
        ctx.Msg($"  (* = current: {current})");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Escaping first makes regex characters literal; the escaped * and ? are then turned into .*
    /// and a single-character match. For example, "an*" becomes ^an.*$ and matches "Annotate"
    /// ignoring case, while "a.b" matches only a literal dot.
    /// </summary>
    private static bool MatchesPattern(string name, string pattern)
    {
        if (pattern == "*") return true;
        var regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
            .Replace(@"\*", ".*")
            .Replace(@"\?", ".") + "$";
        return System.Text.RegularExpressions.Regex.IsMatch(name, regex,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }
}
