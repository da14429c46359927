/*
 * Runs a two-step prompt that reads a system variable name, shows its current value, then parses a
 * new value and writes it into the shared DraftingSettings. While _step is Name, typed text goes
 * to HandleName; after that it goes to HandleValue. A name followed by a space and a value is
 * handled in one entry. Parsing, reading, assigning and formatting each switch on VarKind. A
 * changed value is applied at once and pushed to the undo stack with its before and after values.
 * DIMTMOVE skips VarKind and is handed to DimTmoveCommand.
 */
using System;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>SETVAR MVP (SETVAR-001): LTSCALE, PICKBOX, PICKADD, GRIPSIZE, APERTURE, DIMSCALE, FILLMODE, DIMTMOVE.</summary>
public sealed class SetVarCommand : CadCommandBase
{
    /// <summary>BACKLOG-011M: tên hỗ trợ SETVAR/GETVAR (in ra hint).</summary>
    public static string SupportedHint =>
        "LTSCALE, PICKBOX, PICKADD, GRIPSIZE, APERTURE, DIMSCALE, FILLMODE, FILL, " +
        "QTEXT, LUNITS, ANGBASE";

    /// <summary>
    /// FILL and FILLMODE are both listed because TryResolveName maps each to VarKind.FillMode.
    /// Adding a variable means updating this array, SupportedHint, TryResolveName, CanonicalName,
    /// Capture, Assign, FormatBoxed and TryParseValue together.
    /// </summary>
    public static readonly string[] SupportedNames = {
        "LTSCALE", "PICKBOX", "PICKADD", "GRIPSIZE", "APERTURE", "DIMSCALE", "FILLMODE", "FILL",
        "QTEXT", "LUNITS", "ANGBASE"
    };

    /// <summary>
    /// Decides whether the next typed text is read as a variable name or as a value. It moves to
    /// Value only after a name resolves.
    /// </summary>
    private SetVarCommand.Step _step;
    /// <summary>
    /// Read only when _step is Value and _dimTmove is false.
    /// </summary>
    private SetVarCommand.VarKind _kind;
    /// <summary>
    /// Name echoed in messages. For the FILL alias it keeps the uppercased spelling the user typed.
    /// </summary>
    private string _displayName = "";
    /// <summary>
    /// When true, value input bypasses VarKind parsing and is delegated to
    /// DimTmoveCommand.DatQuaSetVar.
    /// </summary>
    private bool _dimTmove;

    public override string Name => "SETVAR";

    /// <summary>
    /// Resets the step, name and DIMTMOVE flag so that a reused instance starts again from the name
    /// prompt.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _step = Step.Name;
        _displayName = "";
        _dimTmove = false;
        Prompt = "SETVAR — tên biến hệ thống:";
        ctx.Msg($"SETVAR: nhập tên biến (MVP: {SupportedHint}).");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter at the name step ends the command unchanged. At the value step it reports the
        // current value and keeps it, so nothing is assigned or pushed to undo.
        if (_step == Step.Name)
            return CommandResult.Completed;
        string current = _dimTmove
            ? DimTmoveCommand.FormatDimTmove(DimTmoveCommand.Hien(ctx))
            : FormatCurrent(_kind, ctx.Settings);
        ctx.Msg($"SETVAR {_displayName}: giữ nguyên {current}");
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, and trimming here guarantees HandleName never sees
        // leading or trailing spaces.
        string input = (text ?? "").Trim();
        return _step switch
        {
            Step.Name => HandleName(input, ctx),
            _ => HandleValue(input, ctx),
        };
    }

    private CommandResult HandleName(string input, CommandContext ctx)
    {
        // Empty input keeps waiting for a name instead of ending the command.
        if (string.IsNullOrEmpty(input))
            return CommandResult.Continue;

        // Splits at the first space only, e.g. "LTSCALE 2" gives name "LTSCALE" and inline value
        // "2". Because the input is already trimmed, spaceIdx is either -1 or greater than 0.
        int spaceIdx = input.IndexOf(' ');
        string nameToken;
        string? inlineValue = null;
        if (spaceIdx > 0)
        {
            nameToken = input[..spaceIdx].Trim();
            inlineValue = input[(spaceIdx + 1)..].Trim();
            if (inlineValue.Length == 0)
                inlineValue = null;
        }
        else
        {
            nameToken = input;
        }

        // Checked before TryResolveName because DIMTMOVE has no VarKind member and would otherwise
        // be rejected. The comparison is case-insensitive.
        if (string.Equals(nameToken, "DIMTMOVE", StringComparison.OrdinalIgnoreCase))
        {
            _dimTmove = true;
            _displayName = "DIMTMOVE";
            _step = Step.Value;
            ctx.Msg($"SETVAR {_displayName} hiện tại: {DimTmoveCommand.FormatDimTmove(DimTmoveCommand.Hien(ctx))}");
            Prompt = $"SETVAR {_displayName} — giá trị mới <Enter = giữ>:";
            // An inline value is applied immediately, so a single line can both select and set the
            // variable.
            if (inlineValue is not null)
                return HandleValue(inlineValue, ctx);
            return CommandResult.Continue;
        }

        // An unknown name leaves _step at Name, so the user can type another name.
        if (!TryResolveName(nameToken, out var kind, out var displayName))
        {
            ctx.Msg($"SETVAR: không nhận biến '{nameToken}'. Hỗ trợ MVP: {SupportedHint}.");
            return CommandResult.Continue;
        }

        _kind = kind;
        _displayName = displayName;
        _step = Step.Value;
        // The current value is read before the prompt changes, so the user sees what Enter would
        // keep.
        ctx.Msg($"SETVAR {_displayName} hiện tại: {FormatCurrent(_kind, ctx.Settings)}");
        Prompt = $"SETVAR {_displayName} — giá trị mới <Enter = giữ>:";

        if (inlineValue is not null)
            return HandleValue(inlineValue, ctx);

        return CommandResult.Continue;
    }

    private CommandResult HandleValue(string input, CommandContext ctx)
    {
        // Empty input here comes only from OnText, because HandleName never passes an empty inline
        // value. It behaves exactly like Enter.
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (_dimTmove)
            return DimTmoveCommand.DatQuaSetVar(ctx, input, _displayName);

        // A parse failure keeps the command on the value step for another try. If the parser gave
        // no message, a generic one is shown.
        if (!TryParseValue(_kind, input, ctx.Settings, out var parsed, out var error))
        {
            ctx.Msg(error ?? $"SETVAR {_displayName}: giá trị không hợp lệ.");
            return CommandResult.Continue;
        }

        // parsed is non-null whenever TryParseValue returns true, and its boxed type matches what
        // Assign expects.
        return ApplyValue(ctx, _kind, _displayName, parsed!);
    }

    /// <summary>
    /// Compares the value with the live setting first, so re-entering the same value completes with
    /// a message and no undo entry. Otherwise it assigns the value, then re-reads it as "after" so
    /// that redo restores what Capture reports, not the raw input. LTSCALE is also copied onto the
    /// document in apply, undo and redo, so both stay equal.
    /// </summary>
    public static CommandResult ApplyValue(CommandContext ctx, VarKind kind, string displayName, object newBoxed)
    {
        object before = Capture(kind, ctx.Settings);
        if (ValuesEqual(before, newBoxed))
        {
            ctx.Msg($"SETVAR {displayName}: không thay đổi ({FormatBoxed(kind, newBoxed)}).");
            return CommandResult.Completed;
        }

        // Local copies let the undo and redo closures keep referring to these same objects instead
        // of reading them through ctx later.
        var doc = ctx.Document;
        var settings = ctx.Settings;
        Action apply = () =>
        {
            Assign(kind, settings, newBoxed);
            if (kind == VarKind.LtScale)
                doc.LtScale = settings.LtScale;
        };
        apply();
        object after = Capture(kind, settings);
        Action undoAction = () =>
        {
            Assign(kind, settings, before);
            if (kind == VarKind.LtScale)
                doc.LtScale = settings.LtScale;
        };
        Action redoAction = () =>
        {
            Assign(kind, settings, after);
            if (kind == VarKind.LtScale)
                doc.LtScale = settings.LtScale;
        };

        // Pushed only after the change has been applied. Undo reassigns the captured "before"
        // value through the same Assign switch.
        ctx.Undo.Push(new LambdaUndo("SETVAR", undoAction, redoAction));

        ctx.Msg($"SETVAR {displayName}: {FormatBoxed(kind, after)}");
        // Every kind except Aperture triggers a redraw.
        if (NeedsRedraw(kind))
            ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// On failure the outputs are LtScale and "", so callers must check the return value, not the
    /// kind. Matching is trimmed and case-insensitive via ToUpperInvariant, e.g. " pickbox "
    /// resolves to PickBox.
    /// </summary>
    public static bool TryResolveName(string? name, out VarKind kind, out string displayName)
    {
        kind = VarKind.LtScale;
        displayName = "";
        if (string.IsNullOrWhiteSpace(name))
            return false;
        string n = name.Trim().ToUpperInvariant();
        switch (n)
        {
            case "LTSCALE":
                kind = VarKind.LtScale;
                displayName = "LTSCALE";
                return true;
            case "PICKBOX":
                kind = VarKind.PickBox;
                displayName = "PICKBOX";
                return true;
            case "PICKADD":
                kind = VarKind.PickAdd;
                displayName = "PICKADD";
                return true;
            case "GRIPSIZE":
                kind = VarKind.GripSize;
                displayName = "GRIPSIZE";
                return true;
            case "APERTURE":
                kind = VarKind.Aperture;
                displayName = "APERTURE";
                return true;
            case "DIMSCALE":
                kind = VarKind.DimScale;
                displayName = "DIMSCALE";
                return true;
            case "FILLMODE":
            case "FILL":
                kind = VarKind.FillMode;
                // Keeps the alias as typed, so "fill" displays as "FILL", while CanonicalName
                // still reports FILLMODE.
                displayName = n;
                return true;
            case "QTEXT":
                kind = VarKind.QText;
                displayName = "QTEXT";
                return true;
            case "LUNITS":
                kind = VarKind.Lunits;
                displayName = "LUNITS";
                return true;
            case "ANGBASE":
                kind = VarKind.Angbase;
                displayName = "ANGBASE";
                return true;
            default:
                return false;
        }
    }

    /// <summary>Kiểm tra tên biến có được hỗ trợ không (SetVar/GetVar).</summary>
    public static bool IsKnownName(string? name) => TryResolveName(name, out _, out _);

    /// <summary>
    /// Reads the live boxed value and formats it with the same rules used for confirmation
    /// messages.
    /// </summary>
    public static string FormatCurrent(VarKind kind, DraftingSettings settings) =>
        FormatBoxed(kind, Capture(kind, settings));

    /// <summary>Tên canonical cho biến (phục vụ GETVAR).</summary>
    public static string CanonicalName(VarKind kind) => kind switch
    {
        VarKind.LtScale => "LTSCALE",
        VarKind.PickBox => "PICKBOX",
        VarKind.PickAdd => "PICKADD",
        VarKind.GripSize => "GRIPSIZE",
        VarKind.Aperture => "APERTURE",
        VarKind.DimScale => "DIMSCALE",
        VarKind.FillMode => "FILLMODE",
        VarKind.QText => "QTEXT",
        VarKind.Lunits => "LUNITS",
        VarKind.Angbase => "ANGBASE",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>Đọc giá trị hiện tại dạng boxed (phục vụ GETVAR).</summary>
    public static object CaptureValue(VarKind kind, DraftingSettings settings) => Capture(kind, settings);

    /// <summary>So sánh hai giá trị boxed (phục vụ GETVAR undo).</summary>
    public static bool ValueEquals(object a, object b) => ValuesEqual(a, b);

    /// <summary>
    /// Only Aperture changes skip the redraw in ApplyValue.
    /// </summary>
    public static bool NeedsRedraw(VarKind kind) => kind != VarKind.Aperture;

    /// <summary>
    /// Produces boxed values whose runtime type matches the casts in Assign. LTSCALE, DIMSCALE,
    /// APERTURE and ANGBASE yield double; PICKBOX, GRIPSIZE and LUNITS yield int; PICKADD, FILLMODE
    /// and QTEXT yield bool. Unboxing a different type in Assign would throw InvalidCastException.
    /// </summary>
    public static bool TryParseValue(VarKind kind, string input, DraftingSettings settings, out object? value,
        out string? error)
    {
        value = null;
        error = null;
        string trimmed = input.Trim();
        switch (kind)
        {
            case VarKind.LtScale:
                // Scale factors must be strictly positive, e.g. "0.5" is accepted but "0" and "-1"
                // are rejected.
                if (!TryParseDouble(trimmed, out double lt) || lt <= 0)
                {
                    error = "SETVAR LTSCALE: nhập số hệ số scale (> 0).";
                    return false;
                }
                value = lt;
                return true;
            case VarKind.DimScale:
                if (!TryParseDouble(trimmed, out double ds) || ds <= 0)
                {
                    error = "SETVAR DIMSCALE: nhập số hệ số scale (> 0).";
                    return false;
                }
                value = ds;
                return true;
            case VarKind.Aperture:
                // Parsed as an integer from 1 to 50 but boxed as double, because Assign and
                // Capture treat this setting as double, e.g. "10" becomes 10.0.
                if (!TryParseInt(trimmed, out int ap) || ap < 1 || ap > 50)
                {
                    error = "SETVAR APERTURE: nhập số nguyên 1–50 (pixel).";
                    return false;
                }
                value = (double)ap;
                return true;
            case VarKind.PickBox:
                if (!TryParseInt(trimmed, out int pb) || pb <= 0)
                {
                    error = "SETVAR PICKBOX: nhập số nguyên (> 0).";
                    return false;
                }
                value = pb;
                return true;
            case VarKind.GripSize:
                if (!TryParseInt(trimmed, out int gs) || gs <= 0)
                {
                    error = "SETVAR GRIPSIZE: nhập số nguyên (> 0).";
                    return false;
                }
                value = gs;
                return true;
            case VarKind.PickAdd:
                // The current PickAdd value is passed to the parser together with the text.
                if (!PickAddCommand.TryParseInput(trimmed, settings.PickAdd, out bool pa))
                {
                    error = "SETVAR PICKADD: dùng ON, OFF, TOGGLE, hoặc 1/0.";
                    return false;
                }
                value = pa;
                return true;
            case VarKind.FillMode:
                if (!FillCommand.TryParseInput(trimmed, settings.FillMode, out bool fill))
                {
                    error = "SETVAR FILLMODE: dùng ON, OFF, TOGGLE, hoặc 1/0.";
                    return false;
                }
                value = fill;
                return true;
            case VarKind.QText:
                // The parser may return null instead of a bool. Null is turned into the inverse of
                // the current setting, e.g. with QText true it yields false.
                if (!QTextCommand.TryParseInput(trimmed, out bool? qt))
                {
                    error = "SETVAR QTEXT: dùng ON, OFF, TOGGLE, hoặc 1/0.";
                    return false;
                }
                value = qt ?? !settings.QText;
                return true;
            case VarKind.Lunits:
                // The range is enforced inside LunitsCommand.TryParseCount; only an int reaches
                // Assign.
                if (!LunitsCommand.TryParseCount(trimmed, out int lu))
                {
                    error = "SETVAR LUNITS: định dạng đơn vị tuyến tính phải là số nguyên từ 1 đến 5.";
                    return false;
                }
                value = lu;
                return true;
            case VarKind.Angbase:
                if (!AngbaseCommand.TryParseValue(trimmed, out double ab))
                {
                    error = "SETVAR ANGBASE: góc gốc phải là số (độ).";
                    return false;
                }
                value = ab;
                return true;
            default:
                error = "SETVAR: biến không hỗ trợ.";
                return false;
        }
    }

    /// <summary>
    /// Boxes the live setting with the same runtime types that TryParseValue produces, so
    /// ValuesEqual compares like with like. LUNITS and ANGBASE are read through
    /// LunitsCommand.ResolveCount and AngbaseCommand.ResolveValue, while Assign writes the
    /// LunitsCount and AngbaseValue fields directly.
    /// </summary>
    private static object Capture(VarKind kind, DraftingSettings s) => kind switch
    {
        VarKind.LtScale => s.LtScale,
        VarKind.PickBox => s.PickBox,
        VarKind.PickAdd => s.PickAdd,
        VarKind.GripSize => s.GripSize,
        VarKind.Aperture => s.SnapApertureMm,
        VarKind.DimScale => s.DimScale,
        VarKind.FillMode => s.FillMode,
        VarKind.QText => s.QText,
        VarKind.Lunits => LunitsCommand.ResolveCount(s),
        VarKind.Angbase => AngbaseCommand.ResolveValue(s),
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// Each case unboxes with an exact-type cast, so the value must come from TryParseValue or
    /// Capture for the same kind.
    /// </summary>
    private static void Assign(VarKind kind, DraftingSettings s, object value)
    {
        switch (kind)
        {
            case VarKind.LtScale:
                s.LtScale = (double)value;
                break;
            case VarKind.PickBox:
                s.PickBox = (int)value;
                break;
            case VarKind.PickAdd:
                s.PickAdd = (bool)value;
                break;
            case VarKind.GripSize:
                s.GripSize = (int)value;
                break;
            case VarKind.Aperture:
                s.SnapApertureMm = (double)value;
                break;
            case VarKind.DimScale:
                s.DimScale = (double)value;
                break;
            case VarKind.FillMode:
                s.FillMode = (bool)value;
                break;
            case VarKind.QText:
                s.QText = (bool)value;
                break;
            case VarKind.Lunits:
                s.LunitsCount = (int)value;
                break;
            case VarKind.Angbase:
                s.AngbaseValue = (double)value;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(kind));
        }
    }

    /// <summary>
    /// Aperture uses invariant "0.####", so 12.5 shows as "12.5 px" and 10.0 as "10 px". LUNITS
    /// uses plain ToString.
    /// </summary>
    private static string FormatBoxed(VarKind kind, object value) => kind switch
    {
        VarKind.LtScale => LtScaleCommand.FormatLtScale((double)value),
        VarKind.DimScale => DimScaleCommand.FormatDimScale((double)value),
        VarKind.Aperture => ((double)value).ToString("0.####",
            System.Globalization.CultureInfo.InvariantCulture) + " px",
        VarKind.PickBox => PickBoxCommand.FormatPickBox((int)value) + " px",
        VarKind.GripSize => GripSizeCommand.FormatGripSize((int)value) + " px",
        VarKind.PickAdd => PickAddCommand.FormatPickAdd((bool)value),
        VarKind.FillMode => FillCommand.FormatFillMode((bool)value),
        VarKind.QText => QTextCommand.FormatQText((bool)value),
        VarKind.Lunits => value.ToString() ?? "",
        VarKind.Angbase => AngbaseCommand.FormatNumber((double)value),
        _ => value.ToString() ?? "",
    };

    /// <summary>
    /// Doubles count as equal within 1e-12, e.g. 2.0 and 2.0000000000001 match. Mismatched runtime
    /// types fall through to Equals, where int 1 and double 1.0 differ.
    /// </summary>
    private static bool ValuesEqual(object a, object b) => a switch
    {
        double da when b is double db => Math.Abs(da - db) < 1e-12,
        int ia when b is int ib => ia == ib,
        bool ba when b is bool bb => ba == bb,
        _ => Equals(a, b),
    };

    /// <summary>
    /// Invariant culture is tried first, so "1.5" always parses. The current-culture fallback then
    /// accepts forms such as "1,5" where the comma is the decimal separator.
    /// </summary>
    private static bool TryParseDouble(string input, out double value) =>
        double.TryParse(input, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value)
        || double.TryParse(input, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.CurrentCulture, out value);

    /// <summary>
    /// Invariant integer parsing first, then the culture-default int.TryParse as a fallback.
    /// </summary>
    private static bool TryParseInt(string input, out int value) =>
        int.TryParse(input, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out value)
        || int.TryParse(input, out value);

    /// <summary>Biến hệ thống SETVAR hỗ trợ.</summary>
    public enum VarKind { LtScale, PickBox, PickAdd, GripSize, Aperture, DimScale, FillMode, QText, Lunits, Angbase }

    /// <summary>
    /// The two stages of the prompt: waiting for a variable name, then waiting for its value.
    /// </summary>
    private enum Step { Name, Value }
}
