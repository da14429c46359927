/*
 * Three attribute commands share one pattern: Start sets the prompt, and later text, Enter and
 * point events drive the work. ATTDEF runs a step machine from mode toggles through tag, prompt,
 * default value, insertion point, optional justification, height and rotation, then builds a
 * CadAttributeDef and adds it with undo. Its static helpers let other callers build and add an
 * attribute definition directly, with the same tag normalization. ATTDIA and ATTDISP each parse
 * one keyword, write it into ctx.Settings and redraw. AttdefCommand keeps its answers in fields
 * between input events, so Start resets all of them for each run.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Drafting;
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

public sealed class AttdefCommand : CadCommandBase
{
    public AttdefCommand() { }

    public override string Name => "ATTDEF";

    /// <summary>
    /// Decides how the next text, Enter or point is read; each handler moves it forward by calling
    /// one of the Hoi methods.
    /// </summary>
    private Step _step;

    private string _tag = "";
    private string _prompt = "";
    private string _default = "";

    /// <summary>
    /// Unlike the other six flags this one starts as true, and Start sets it back to true.
    /// </summary>
    private bool _khoaViTri = true;

    /// <summary>
    /// Flipped at the Mode step by DoiCheDo and copied unchanged onto the new definition in Tao.
    /// </summary>
    private bool _an;
    private bool _hang;
    private bool _xacNhan;
    private bool _datSan;
    private bool _chuThich;
    private bool _nhieuDong;

    private Vec2 _diem;
    private TextJustify _canhLe;
    /// <summary>
    /// Zero means no height chosen yet; HoiDiem and HoiCaoChu then fill it from
    /// TextSizeCommand.ResolveNewTextHeight.
    /// </summary>
    private double _caoChu;
    private double _goc;

    private const string NhacCheDo =
        "Đổi chế độ [I=ẩn/C=hằng/V=xác nhận/P=đặt sẵn/L=khoá vị trí/A=chú thích/M=nhiều dòng] <xong>:";

    private enum Step { Mode, Tag, Prompt, DefaultValue, Insertion, Justify, Height, Rotation }

    public override void Start(CommandContext ctx)
    {
        _step = Step.Mode;
        _tag = "";
        _prompt = "";
        _default = "";
        _diem = Vec2.Zero;
        _canhLe = TextJustify.Left;
        _caoChu = 0;
        _goc = 0;
        _an = _hang = _xacNhan = _datSan = _chuThich = _nhieuDong = false;
        _khoaViTri = true;
        // At the Mode step both flags are off, so input is read as keywords rather than free or
        // numeric text.
        ExpectsFreeText = false;
        ExpectsNumericText = false;
        RubberBandFrom = null;
        ctx.Msg("ATTDEF — định nghĩa thuộc tính.");
        InTrangThaiCheDo(ctx);
        Prompt = NhacCheDo;
    }

    private static string YN(bool b) => b ? "Y" : "N";

    private void InTrangThaiCheDo(CommandContext ctx) => ctx.Msg(
        $"Chế độ hiện tại: Ẩn={YN(_an)}  Hằng={YN(_hang)}  Xác nhận={YN(_xacNhan)}  Đặt sẵn={YN(_datSan)}  Khoá vị trí={YN(_khoaViTri)}  Chú thích={YN(_chuThich)}  Nhiều dòng={YN(_nhieuDong)}");

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Mode:
                // Empty or blank text, once trimmed, is treated like Enter and moves on to the
                // tag.
                return DoiCheDo((text ?? "").Trim(), ctx);
            case Step.Tag:
                // Whitespace-only text normalizes to "", so the step stays at Tag until a real tag
                // arrives.
                string tag = NormalizeTag(text);
                if (string.IsNullOrEmpty(tag))
                {
                    ctx.Msg("ATTDEF: thẻ không được rỗng.");
                    return CommandResult.Continue;
                }
                _tag = tag;
                return HoiNhac();
            case Step.Prompt:
                // Stored untrimmed, so leading and trailing spaces stay in the prompt.
                _prompt = text ?? "";
                return HoiMacDinh();
            case Step.DefaultValue:
                _default = text ?? "";
                return HoiDiem(ctx);

            case Step.Insertion:
                // At this step text only switches to justification; the insertion point itself
                // arrives through OnPoint.
                if ((text ?? "").Trim().Equals("J", StringComparison.OrdinalIgnoreCase))
                {
                    _step = Step.Justify;
                    Prompt = "Canh lề [L=trái/C=giữa/R=phải] <L>:";
                    return CommandResult.Continue;
                }
                ctx.Msg("ATTDEF: chỉ một điểm, hoặc J.");
                return CommandResult.Continue;
            case Step.Justify:
                string j = (text ?? "").Trim().ToUpperInvariant();
                // Unknown input falls back to the current value, so "X" leaves _canhLe unchanged
                // and the check below keeps the step at Justify; empty text picks Left.
                TextJustify parsed = j switch
                {
                    "LEFT" or "L" or "" => TextJustify.Left,
                    "CENTER" or "CENTRE" or "C" => TextJustify.Center,
                    "RIGHT" or "R" => TextJustify.Right,
                    _ => _canhLe
                };
                _canhLe = parsed;
                if (j is not ("LEFT" or "CENTER" or "CENTRE" or "RIGHT" or "C" or "L" or "R" or ""))
                {
                    ctx.Msg("ATTDEF: canh lề chỉ nhận L, C, R.");
                    return CommandResult.Continue;
                }
                // A valid choice returns to the insertion prompt, whose wording now follows the
                // new justification.
                return HoiDiem(ctx);
            case Step.Height:
                // Non-finite results such as infinity are rejected as well, and the step stays at
                // Height until input parses.
                if (!TextSizeCommand.TryParseTextSize((text ?? "").Trim(), out var newHeight) || !double.IsFinite(newHeight))
                {
                    ctx.Msg("ATTDEF: cao chữ phải là số dương.");
                    return CommandResult.Continue;
                }
                _caoChu = newHeight;
                return HoiGoc();
            case Step.Rotation:
                // Read as degrees; a finite value ends the command through Tao.
                if (!NumberInput.TryParse((text ?? "").Trim(), out var gocMoi) || !double.IsFinite(gocMoi))
                {
                    ctx.Msg("ATTDEF: góc xoay phải là số (độ).");
                    return CommandResult.Continue;
                }
                _goc = gocMoi;
                return Tao(ctx);

            default:
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Each keyword flips its flag, so entering "I" twice leaves _an where it started; unknown
    /// input prints help and keeps the Mode step.
    /// </summary>
    private CommandResult DoiCheDo(string t, CommandContext ctx)
    {
        switch (t.ToUpperInvariant())
        {
            case "": return HoiThe();
            case "I" or "INVISIBLE": _an = !_an; break;
            case "C" or "CONSTANT": _hang = !_hang; break;
            case "V" or "VERIFY": _xacNhan = !_xacNhan; break;
            case "P" or "PRESET": _datSan = !_datSan; break;
            case "L" or "LOCK": _khoaViTri = !_khoaViTri; break;
            case "A" or "ANNOTATIVE": _chuThich = !_chuThich; break;
            case "M" or "MULTIPLE": _nhieuDong = !_nhieuDong; break;
            default:
                ctx.Msg($"ATTDEF: chế độ chỉ nhận I, C, V, P, L, A, M — hoặc Enter để đi tiếp.");
                return CommandResult.Continue;
        }
        InTrangThaiCheDo(ctx);
        Prompt = NhacCheDo;
        return CommandResult.Continue;
    }

    private CommandResult HoiThe()
    {
        _step = Step.Tag;
        // Free text stays on through the tag, prompt and default steps; HoiDiem turns it off
        // again.
        ExpectsFreeText = true;
        Prompt = "Thẻ thuộc tính:";
        return CommandResult.Continue;
    }

    private CommandResult HoiNhac()
    {
        _step = Step.Prompt;
        ExpectsFreeText = true;
        Prompt = "Câu nhắc thuộc tính:";
        return CommandResult.Continue;
    }

    private CommandResult HoiMacDinh()
    {
        _step = Step.DefaultValue;
        ExpectsFreeText = true;
        // The wording depends on the _hang flag chosen at the Mode step.
        Prompt = _hang ? "Giá trị thuộc tính:" : "Giá trị mặc định:";
        return CommandResult.Continue;
    }

    private CommandResult HoiDiem(CommandContext ctx)
    {
        _step = Step.Insertion;
        ExpectsFreeText = false;
        ExpectsNumericText = false;
        // Resolving the height here means the later height prompt already shows a real default
        // instead of 0.
        if (_caoChu <= 0) _caoChu = TextSizeCommand.ResolveNewTextHeight(ctx);
        string hoi = _canhLe == TextJustify.Center ? "Chỉ điểm giữa đường chân chữ hoặc [J=canh lề]:"
            : _canhLe == TextJustify.Right ? "Chỉ điểm cuối bên phải đường chân chữ hoặc [J=canh lề]:"
            : "Chỉ điểm đầu chữ hoặc [J=canh lề]:";
        Prompt = hoi;
        return CommandResult.Continue;
    }

    /// <summary>
    /// Up to four decimals in invariant culture: 2.5 gives "2.5", and 1/3 gives "0.3333".
    /// </summary>
    private static string So(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reached only from OnPoint, after the insertion point is stored.
    /// </summary>
    private CommandResult HoiCaoChu(CommandContext ctx)
    {
        _step = Step.Height;
        ExpectsNumericText = true;
        if (_caoChu <= 0) _caoChu = TextSizeCommand.ResolveNewTextHeight(ctx);
        Prompt = $"Cao chữ <{So(_caoChu)}>:";
        return CommandResult.Continue;
    }

    private CommandResult HoiGoc()
    {
        _step = Step.Rotation;
        ExpectsNumericText = true;
        Prompt = $"Góc xoay chữ <{So(_goc)}>:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Enter accepts what each prompt offers: an empty prompt or default, the current
    /// justification, height or rotation. At Insertion it cancels without creating anything.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Mode: return HoiThe();
            case Step.Tag:
                ctx.Msg("ATTDEF: thẻ không được rỗng.");
                return CommandResult.Continue;
            case Step.Prompt: _prompt = ""; return HoiMacDinh();
            case Step.DefaultValue: _default = ""; return HoiDiem(ctx);
            case Step.Justify: return HoiDiem(ctx);
            case Step.Height: return HoiGoc();
            case Step.Rotation: return Tao(ctx);
            case Step.Insertion: return CommandResult.Cancelled;
            default: return CommandResult.Continue;
        }
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Points given before or after the insertion step are ignored.
        if (_step != Step.Insertion) return CommandResult.Continue;
        _diem = point;
        return HoiCaoChu(ctx);
    }

    private CommandResult Tao(CommandContext ctx)
    {
        ExpectsNumericText = false;
        var attdef = NewAttributeDef(_diem, _tag, _prompt, _default, ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId);
        // Falls back to the resolved default if the height is still not positive.
        attdef.Height = _caoChu > 0 ? _caoChu : TextSizeCommand.ResolveNewTextHeight(ctx);
        attdef.RotationDeg = _goc;
        attdef.Justify = _canhLe;
        attdef.Invisible = _an;
        attdef.Constant = _hang;
        attdef.Verify = _xacNhan;
        attdef.Preset = _datSan;
        attdef.LockPosition = _khoaViTri;
        attdef.Annotative = _chuThich;
        attdef.MultipleLines = _nhieuDong;

        return Them(ctx, attdef);
    }

    /// <summary>
    /// Trims, upper-cases and turns spaces into underscores: " door no " becomes "DOOR_NO"; null or
    /// whitespace gives "".
    /// </summary>
    public static string NormalizeTag(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        return raw.Trim().ToUpperInvariant().Replace(' ', '_');
    }

    /// <summary>
    /// Normalizes the tag again; a tag that is already normalized comes out unchanged.
    /// </summary>
    public static CadAttributeDef NewAttributeDef(Vec2 position, string tag, string prompt,
        string defaultValue, Guid layerId, Guid levelId)
        => new()
        {
            Position = position,
            Tag = NormalizeTag(tag),
            Prompt = prompt,
            DefaultValue = defaultValue,
            LayerId = layerId,
            LevelId = levelId,
        };

    /// <summary>
    /// Creates the definition without setting height, rotation or flags, so those keep the values
    /// CadAttributeDef starts with; an empty tag returns Cancelled and adds nothing.
    /// </summary>
    public static CommandResult ApplyAttdef(CommandContext ctx, Vec2 position, string tag, string prompt,
        string defaultValue, Guid layerId, Guid levelId)
    {
        string cleanTag = NormalizeTag(tag);
        if (string.IsNullOrEmpty(cleanTag))
        {
            ctx.Msg("ATTDEF: tag không hợp lệ.");
            return CommandResult.Cancelled;
        }

        return Them(ctx, NewAttributeDef(position, cleanTag, prompt, defaultValue, layerId, levelId));
    }

    /// <summary>
    /// Applies the current lineweight before adding, so the entity is added to the document with
    /// undo and that lineweight already set.
    /// </summary>
    private static CommandResult Them(CommandContext ctx, CadAttributeDef attdef)
    {
        LweightCommand.ApplyCurrentLineweight(attdef, ctx);
        ctx.AddWithUndo(attdef, "ATTDEF");

        ctx.Msg($"ATTDEF — tag {attdef.Tag}, hiển thị \"{attdef.DisplayText}\".");
        return CommandResult.Completed;
    }
}

public sealed class AttDiaCommand : CadCommandBase
{
    public override string Name => "ATTDIA";

    public override void Start(CommandContext ctx)
    {
        Prompt = "ATTDIA [ON/OFF/TOGGLE] <ON>:";
        ctx.Msg("ATTDIA hiện tại: " + FormatAttDia(ctx.Settings.AttDia));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Empty input keeps the command waiting; Enter, handled by OnEnter, ends it without
        // changing the setting.
        string input = text.Trim();
        if (string.IsNullOrEmpty(input))
            return CommandResult.Continue;

        if (!TryParseInput(input, ctx.Settings.AttDia, out bool attDia))
        {
            ctx.Msg("ATTDIA: dùng ON, OFF, TOGGLE, hoặc 1/0.");
            return CommandResult.Continue;
        }

        return SetAttDia(attDia, ctx);
    }

    public static CommandResult SetAttDia(bool attDia, CommandContext ctx)
    {
        ctx.Settings.AttDia = attDia;
        ctx.Msg("ATTDIA: " + FormatAttDia(attDia));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// On failure attDia keeps the current value. With current true, "toggle" gives false, and "1"
    /// gives true whatever the current value is.
    /// </summary>
    public static bool TryParseInput(string input, bool current, out bool attDia)
    {
        attDia = current;
        if (input.Length == 0) return false;

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            attDia = true;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            attDia = false;
            return true;
        }

        if (input.Equals("TOGGLE", StringComparison.OrdinalIgnoreCase))
        {
            attDia = !current;
            return true;
        }

        return false;
    }

    public static string FormatAttDia(bool attDia) => attDia ? "ON" : "OFF";

    /// <summary>
    /// Finishes without writing the setting, so the value shown at Start stays.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

public sealed class AttdispCommand : CadCommandBase
{
    public override string Name => "ATTDISP";

    public override void Start(CommandContext ctx)
    {
        Prompt = "ATTDISP [ON/OFF/Normal] <Normal>:";
        ctx.Msg("ATTDISP hiện tại: " + FormatMode(ctx.Settings.AttdispMode));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Empty text keeps the command waiting; OnEnter is not overridden here.
        string input = text.Trim();
        if (string.IsNullOrEmpty(input))
            return CommandResult.Continue;

        if (!TryParseMode(input, out var mode))
        {
            ctx.Msg("ATTDISP: dùng ON, OFF, hoặc N (Normal).");
            return CommandResult.Continue;
        }

        return SetMode(mode, ctx);
    }

    public static CommandResult SetMode(AttdispMode mode, CommandContext ctx)
    {
        ctx.Settings.AttdispMode = mode;
        ctx.Msg("ATTDISP: " + FormatMode(mode) + ".");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// ON and OFF must match exactly, ignoring case, but any word starting with N counts as Normal,
    /// so "no" gives Normal. A failed parse also leaves mode at Normal, so callers must check the
    /// return value.
    /// </summary>
    public static bool TryParseMode(string input, out AttdispMode mode)
    {
        mode = AttdispMode.Normal;
        if (input.Length == 0) return false;

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase))
        {
            mode = AttdispMode.On;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase))
        {
            mode = AttdispMode.Off;
            return true;
        }

        if (char.ToUpperInvariant(input[0]) == 'N'
            || input.Equals("Normal", StringComparison.OrdinalIgnoreCase))
        {
            mode = AttdispMode.Normal;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Off hides every definition and On shows every one; Normal and any other value hide only
    /// those marked Invisible.
    /// </summary>
    public static bool ShouldShowAttributeDef(CadAttributeDef attdef, AttdispMode mode) => mode switch
    {
        AttdispMode.Off => false,
        AttdispMode.On => true,
        AttdispMode.Normal => !attdef.Invisible,
        _ => !attdef.Invisible
    };

    /// <summary>
    /// Values other than On and Off are all shown as "Normal".
    /// </summary>
    public static string FormatMode(AttdispMode mode) => mode switch
    {
        AttdispMode.On => "ON",
        AttdispMode.Off => "OFF",
        _ => "Normal"
    };
}
