/*
 * CAL evaluates one typed expression and shows the result. If CalBatDiem.TimYeuCau finds entries
 * in the expression, the command switches from text to point input. It collects points for each
 * entry in turn into _giaTri, then substitutes them back with ThayVao and evaluates the rebuilt
 * string. Evaluation goes through CalEvaluator when CanVecTo accepts the string, and otherwise
 * through QuickCalcCommand's numeric evaluator. On success the result text is left in
 * KetQuaChoLenhBiTreo and the command completes.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

public sealed class CalCommand : CadCommandBase
{
    public override string Name => "CAL";

    public string? KetQuaChoLenhBiTreo { get; private set; }

    private string? _bieuThuc;

    /// <summary>
    /// Set only while points are being collected; _giaTri holds one list per entry at the same
    /// index, and _y is the entry being filled.
    /// </summary>
    private List<CalBatDiem.YeuCau>? _yeuCau;

    private List<List<CalValue>> _giaTri = new();

    private int _y;

    /// <summary>
    /// Base point passed to TryGiai; it starts at the last point and moves when an entry counts as
    /// a reference point.
    /// </summary>
    private Vec2 _tham;

    public override void Start(CommandContext ctx)
    {
        KetQuaChoLenhBiTreo = null;
        // With no command manager or last point, the base point falls back to the origin.
        _tham = ctx.Commands?.LastPoint ?? new Vec2(0, 0);
        // Drops any half-finished point collection so every run starts from a fresh expression.
        ResetBatDiem();
        ExpectsFreeText = true;
        Prompt = "Biểu thức:";
        ctx.Msg("CAL — tính một biểu thức, ví dụ 1200*3+sqrt(2). Cần tính nhiều lần liên tiếp thì dùng QUICKCALC.");
    }

    private void ResetBatDiem()
    {
        _bieuThuc = null;
        _yeuCau = null;
        _giaTri = new List<List<CalValue>>();
        _y = 0;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var s = (text ?? "").Trim();
        // Blank input goes to OnEnter even during point collection, which keeps the command
        // running.
        if (s.Length == 0) return OnEnter(ctx);

        if (_yeuCau != null)
        {
            ctx.Msg("Point or option keyword required.");
            return CommandResult.Continue;
        }

        var dsHam = CalBatDiem.TimYeuCau(s);
        if (dsHam.Count > 0)
        {
            // If any entry fails DaDung, the whole expression is refused, nothing is stored and
            // text mode stays on.
            var cuaChuaSan = dsHam.FirstOrDefault(y => !CalBatDiem.DaDung(y));
            if (cuaChuaSan != null)
            {
                var loi = "hàm bắt điểm " + cuaChuaSan.Ten.ToUpperInvariant() + " chưa có — gõ toạ độ [x,y] thay thế.";
                ctx.Msg("CAL: " + loi);
                return CommandResult.Continue;
            }

            _bieuThuc = s;
            _yeuCau = dsHam;
            _giaTri = dsHam.Select(_ => new List<CalValue>()).ToList();
            _y = 0;
            // From here on, input is expected as picked points, which arrive in OnPoint.
            ExpectsFreeText = false;
            Prompt = CalBatDiem.CauHoi(dsHam[0].Ten, 0);
            return CommandResult.Continue;
        }

        return Tinh(s, s, ctx);
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_yeuCau == null || _bieuThuc == null)
            return CommandResult.Continue;

        var yc = _yeuCau[_y];
        var dsGd = _giaTri[_y];
        // A point that TryGiai rejects is dropped, and the same entry keeps waiting with its
        // prompt unchanged.
        if (!CalBatDiem.TryGiai(yc.Ten, point, _tham, ctx, out var gv))
            return CommandResult.Continue;

        if (CalBatDiem.LaDiemThamChieu(yc.Ten))
            _tham = new Vec2(gv.X, gv.Y);

        dsGd.Add(gv);
        // If SoLanBam gives 2, the first point prompts CauHoi(name, 1), and the second moves on to
        // the next entry.
        if (dsGd.Count < CalBatDiem.SoLanBam(yc.Ten))
        {
            Prompt = CalBatDiem.CauHoi(yc.Ten, dsGd.Count);
            return CommandResult.Continue;
        }

        _y++;
        if (_y < _yeuCau.Count)
        {
            Prompt = CalBatDiem.CauHoi(_yeuCau[_y].Ten, 0);
            return CommandResult.Continue;
        }

        // The original text is kept before ResetBatDiem clears it, so the message shows what the
        // user typed rather than the substituted string.
        var bt = _bieuThuc;
        var ketQua = CalBatDiem.ThayVao(bt, _yeuCau, _giaTri);
        ResetBatDiem();
        ExpectsFreeText = true;
        Prompt = "Biểu thức:";
        return Tinh(ketQua, bt, ctx);
    }

    private CommandResult Tinh(string s, string hienThi, CommandContext ctx)
    {
        CalValue v;
        if (CalEvaluator.CanVecTo(s))
        {
            if (!CalEvaluator.TryEvaluate(s, 0, out v, out var du))
            {
                ctx.Msg("CAL: " + du);
                return CommandResult.Continue;
            }
        }
        else
        {
            if (!QuickCalcCommand.TryEvaluate(s, 0, out var n, out var err))
            {
                ctx.Msg("CAL: " + err);
                return CommandResult.Continue;
            }
            v = CalValue.So(n);
        }

        // The message uses the three-part display form, while KetQuaChoLenhBiTreo gets the shorter
        // form used on the command line.
        ctx.Msg("CAL: " + hienThi + " = " + v.ChoHienThi());
        KetQuaChoLenhBiTreo = v.ChoDongLenh();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("CAL: cần một biểu thức.");
        return CommandResult.Continue;
    }
}
