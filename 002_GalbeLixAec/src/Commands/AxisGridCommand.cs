/*
 * Builds a new axis grid step by step: pick the origin, enter the spacings of the numbered bundle,
 * then those of the lettered bundle, then a rotation angle, and the grid is then added with undo.
 * Each input handler switches on _buoc. Every spacing path ends in NhanDanhSachBuoc, which decides
 * which bundle the list fills and moves the prompt on. Typing G at a spacing step detours through
 * a count and a distance, which are expanded into equal spacings; _deuChoChumNgang remembers which
 * bundle asked. Start resets the collected values and switches the document to the TRUC layer
 * before the first prompt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Dựng một LƯỚI TRỤC định vị. Chùm dọc đánh số 1,2,3…, chùm ngang đánh chữ A,B,C….
/// </summary>
public sealed class AxisGridCommand : CadCommandBase
{
    public override string Name => "AXISGRID";

    private enum Buoc
    {
        ChoGoc,
        ChoBuocNgang,
        ChoBuocDung,
        ChoGocXoay,
        ChoSoBuocDeu,
        ChoKhoangCachDeu,
    }

    /// <summary>
    /// These defaults apply when Enter is pressed at the even-spacing steps: four steps of 4000 mm
    /// give the list 4000,4000,4000,4000.
    /// </summary>
    private const double BuocMacDinhMm = 4000d;
    private const int SoBuocMacDinh = 4;

    private Buoc _buoc;
    private List<double> _ngang = new();
    private List<double> _dung = new();
    private Vec2? _goc;
    private double _gocXoayRad;
    /// <summary>
    /// Start does not reset this, but both ways into ChoKhoangCachDeu overwrite it: typed text with
    /// a value from 1 to 500, and Enter with SoBuocMacDinh.
    /// </summary>
    private int _soBuocDeu = SoBuocMacDinh;
    /// <summary>
    /// True when G was typed at the numbered-bundle step, so the equal list goes to _ngang; it is
    /// set each time before ChoSoBuocDeu is entered.
    /// </summary>
    private bool _deuChoChumNgang;

    public override void Start(CommandContext ctx)
    {
        _buoc = Buoc.ChoGoc;
        _goc = null;
        _ngang = new List<double>();
        _dung = new List<double>();
        _gocXoayRad = 0;
        RubberBandFrom = null;
        ExpectsNumericText = false;
        // New grid parts go on the TRUC layer, created on first use, and Tao looks up the same
        // layer again for the entity.
        ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer("TRUC").Id;
        Prompt = "Chỉ điểm gốc lưới trục (giao trục đầu tiên):";
        ctx.Msg("AXISGRID — lưới trục định vị: chùm dọc đánh số, chùm ngang đánh chữ.");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.ChoGoc:
                _goc = point;
                HoiBuoc(ngang: true);
                return CommandResult.Continue;
            case Buoc.ChoBuocNgang:
            case Buoc.ChoBuocDung:
                // At a spacing step a point is read as two spacings, its X and Y, so typing
                // 4000,3600 yields the list {4000, 3600}; a coordinate under 1 is refused and the
                // step stays open.
                if (point.X < 1 || point.Y < 1)
                {
                    ctx.Msg($"{Name}: bước trục phải lớn hơn 0 — gõ danh sách bước, ví dụ 4000,3600,4000.");
                    return CommandResult.Continue;
                }
                ctx.Msg($"{Name}: nhận 2 bước — {Format(point.X)}, {Format(point.Y)}.");
                return NhanDanhSachBuoc(new List<double> { point.X, point.Y }, ctx);
            default:
                ctx.Msg(Name + ": bước này cần một con số, không phải một điểm.");
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        // Empty input behaves exactly like Enter, so the bracketed defaults apply.
        if (input.Length == 0) return OnEnter(ctx);

        switch (_buoc)
        {
            case Buoc.ChoGoc:
                ctx.Msg($"{Name}: cần điểm gốc — bấm trên bản vẽ hoặc gõ toạ độ kiểu 0,0.");
                return CommandResult.Continue;
            case Buoc.ChoBuocNgang:
            case Buoc.ChoBuocDung:
                // A case-insensitive G switches to the equal-spacing detour instead of parsing a
                // list.
                if (input.Equals("G", StringComparison.OrdinalIgnoreCase))
                {
                    _deuChoChumNgang = _buoc == Buoc.ChoBuocNgang;
                    _buoc = Buoc.ChoSoBuocDeu;
                    Prompt = $"Số bước <{SoBuocMacDinh}>:";
                    ExpectsNumericText = true;
                    return CommandResult.Continue;
                }
                if (!BuocTrucParser.TryParse(input, out var parsedList, out var negativeMessage))
                {
                    ctx.Msg($"{Name}: {negativeMessage} Gõ danh sách kiểu 4000,4000,3600 hoặc G để chia đều.");
                    return CommandResult.Continue;
                }
                return NhanDanhSachBuoc(parsedList, ctx);
            case Buoc.ChoSoBuocDeu:
                if (!int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out var soBuoc) ||
                    soBuoc < 1 || soBuoc > 500)
                {
                    ctx.Msg($"{Name}: số bước phải là số nguyên từ 1 tới 500.");
                    return CommandResult.Continue;
                }
                _soBuocDeu = soBuoc;
                _buoc = Buoc.ChoKhoangCachDeu;
                Prompt = $"Khoảng cách mỗi bước, mm <{Format(BuocMacDinhMm)}>:";
                return CommandResult.Continue;
            case Buoc.ChoKhoangCachDeu:
                if (!BuocTrucParser.TryDouble(input, out var khoangCach) || khoangCach < 1)
                {
                    ctx.Msg($"{Name}: khoảng cách phải là số lớn hơn 0.");
                    return CommandResult.Continue;
                }
                // The count and distance expand into a list: 3 steps of 3600 become {3600, 3600,
                // 3600}.
                return NhanDanhSachBuoc(Enumerable.Repeat(khoangCach, _soBuocDeu).ToList(), ctx);
            case Buoc.ChoGocXoay:
                if (!BuocTrucParser.TryDouble(input, out var doXoay))
                {
                    ctx.Msg($"{Name}: góc xoay phải là số, đơn vị độ.");
                    return CommandResult.Continue;
                }
                // Degrees are stored as radians: 90 becomes π/2, about 1.5708.
                _gocXoayRad = doXoay * Math.PI / 180d;
                return Tao(ctx);
            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.ChoGoc:
                return CommandResult.Cancelled;
            case Buoc.ChoBuocNgang:
            case Buoc.ChoBuocDung:
                ctx.Msg($"{Name}: chưa có bước trục nào — gõ danh sách kiểu 4000,4000,3600 hoặc G để chia đều.");
                return CommandResult.Continue;
            case Buoc.ChoSoBuocDeu:
                _soBuocDeu = SoBuocMacDinh;
                _buoc = Buoc.ChoKhoangCachDeu;
                Prompt = $"Khoảng cách mỗi bước, mm <{Format(BuocMacDinhMm)}>:";
                return CommandResult.Continue;
            case Buoc.ChoKhoangCachDeu:
                // Enter at the distance step uses 4000 mm for each of the chosen number of steps.
                return NhanDanhSachBuoc(Enumerable.Repeat(BuocMacDinhMm, _soBuocDeu).ToList(), ctx);
            case Buoc.ChoGocXoay:
                _gocXoayRad = 0;
                return Tao(ctx);
            default:
                return CommandResult.Cancelled;
        }
    }

    private void HoiBuoc(bool ngang)
    {
        _buoc = ngang ? Buoc.ChoBuocNgang : Buoc.ChoBuocDung;
        ExpectsNumericText = true;
        Prompt = ngang
            ? "Bước theo phương ngang, các trục 1,2,3… (cách nhau dấu phẩy) hoặc [G=đều nhau]:"
            : "Bước theo phương đứng, các trục A,B,C… (cách nhau dấu phẩy) hoặc [G=đều nhau]:";
    }

    private CommandResult NhanDanhSachBuoc(List<double> buoc, CommandContext ctx)
    {
        // The target bundle is read from the step that delivered the list. The numbered step, or
        // an equal-spacing step started from it, fills _ngang and then asks for the lettered
        // bundle; any other step fills _dung and moves on to the rotation.
        if (_buoc == Buoc.ChoBuocNgang ||
            ((_buoc == Buoc.ChoSoBuocDeu || _buoc == Buoc.ChoKhoangCachDeu) && _deuChoChumNgang))
        {
            _ngang = buoc;
            HoiBuoc(ngang: false);
            return CommandResult.Continue;
        }

        _dung = buoc;
        _buoc = Buoc.ChoGocXoay;
        ExpectsNumericText = true;
        Prompt = "Góc xoay lưới, độ <0>:";
        return CommandResult.Continue;
    }

    private CommandResult Tao(CommandContext ctx)
    {
        // Without an origin no grid is built, and the command reports cancellation.
        if (_goc is null) return CommandResult.Cancelled;
        var luoi = new AecAxisGrid
        {
            Origin = _goc.Value,
            SpacingsX = _ngang,
            SpacingsY = _dung,
            AngleRad = _gocXoayRad,
            LayerId = ctx.Document.GetOrCreateLayer("TRUC").Id,
            LevelId = ctx.Document.ActiveLevelId,
        };
        // Adds the entity as one undoable action labelled with the command name.
        ctx.AddNewWithUndo(luoi, Name);
        ctx.Msg(MoTa(luoi));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Builds the summary from the labels of the first and last axis of each bundle and the product
    /// of the two counts; 5 numbered by 4 lettered axes reports 20 intersections.
    /// </summary>
    internal static string MoTa(AecAxisGrid luoi) =>
        $"AXISGRID: trục {luoi.NumberLabel(0)}–{luoi.NumberLabel(luoi.CountX - 1)} " +
        $"× {luoi.LetterLabel(0)}–{luoi.LetterLabel(luoi.CountY - 1)}, {luoi.CountX * luoi.CountY} giao trục.";

    /// <summary>
    /// Up to three decimals, invariant culture, trailing zeros dropped: 4000 prints 4000 and
    /// 1.23456 prints 1.235.
    /// </summary>
    internal static string Format(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
