/*
 * Asks six unit questions in a fixed order and validates each answer into a draft copied from the
 * current settings and document at Start. Each answer or Enter advances one step, and empty input
 * keeps the shown default. Rejected input repeats the same question. After the last question,
 * every change is written in one Commit, so the document is untouched until then.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// UNITS / -UNITS trên dòng lệnh: kiểu chiều dài (1–5), số lẻ (0–8), kiểu góc (0–4), độ chính xác góc,
/// hướng 0°, chiều đo góc. Mỗi câu hỏi Enter = giữ giá trị hiện hành; câu cuối ghi tất cả qua
/// <see cref="UnitsDraft.Commit"/> (một bước undo).
/// </summary>
public sealed class UnitsCommand : CadCommandBase
{
    /// <summary>
    /// Tiep advances with _buoc++, so the declared order is the prompt order and ChieuDo must stay
    /// last.
    /// </summary>
    private enum Buoc { KieuDai, SoLe, KieuGoc, SoLeGoc, Huong0, ChieuDo }

    private Buoc _buoc;
    /// <summary>
    /// This is a working copy only, and nothing reaches the settings until Commit runs at the final
    /// step.
    /// </summary>
    private UnitsDraft _nhap = new();

    public override string Name => "UNITS";

    public override void Start(CommandContext ctx)
    {
        _nhap = UnitsDraft.From(ctx.Settings, ctx.Document);
        _buoc = Buoc.KieuDai;
        ExpectsNumericText = true;
        // The summary reads the live settings rather than the draft, so it shows the values before
        // editing.
        ctx.Msg(TomTat(ctx.Settings));
        Hoi();
    }

    public override CommandResult OnEnter(CommandContext ctx) => Tiep(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Empty text acts like Enter: the current value is kept and the next question is asked.
        if (t.Length == 0) return Tiep(ctx);
        // The angle-precision bound depends on the angle type answered one step earlier: if
        // AnglePrecisionCount returns 5, the accepted range is 0–4. The base angle accepts any
        // finite double.
        bool ok = _buoc switch
        {
            Buoc.KieuDai => DocSo(t, 1, 5, v => _nhap.SetLengthType(v)),
            Buoc.SoLe => DocSo(t, 0, 8, v => _nhap.LengthPrecision = v),
            Buoc.KieuGoc => DocSo(t, 0, 4, v => _nhap.SetAngleType(v)),
            Buoc.SoLeGoc => DocSo(t, 0, UnitsDialogEngine.AnglePrecisionCount(_nhap.AngleType) - 1, v => _nhap.AnglePrecisionIndex = v),
            Buoc.Huong0 => double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var g) && double.IsFinite(g)
                           && Dat(() => _nhap.BaseAngle = g),
            _ => DocCo(t),
        };
        // Rejected input leaves the step and prompt unchanged, so the user simply retypes the
        // value.
        if (!ok)
        {
            ctx.Msg("UNITS: giá trị không hợp lệ.");
            return CommandResult.Continue;
        }
        return Tiep(ctx);
    }

    private CommandResult Tiep(CommandContext ctx)
    {
        if (_buoc == Buoc.ChieuDo)
        {
            // Commit returns false when nothing changed, but the command completes either way.
            if (!_nhap.Commit(ctx)) ctx.Msg("UNITS: không có gì thay đổi.");
            return CommandResult.Completed;
        }
        _buoc++;
        Hoi();
        return CommandResult.Continue;
    }

    private void Hoi()
    {
        // Numeric entry is expected at every step except the final Y/N question.
        ExpectsNumericText = _buoc != Buoc.ChieuDo;
        Prompt = _buoc switch
        {
            Buoc.KieuDai => $"Kiểu chiều dài 1=Scientific 2=Decimal 3=Engineering 4=Architectural 5=Fractional <{_nhap.LengthType}>:",
            Buoc.SoLe => $"Số chữ số lẻ (0–8) <{_nhap.LengthPrecision}>:",
            Buoc.KieuGoc => $"Kiểu góc 0=Độ 1=Độ/phút/giây 2=Grad 3=Radian 4=Trắc địa <{_nhap.AngleType}>:",
            Buoc.SoLeGoc => $"Độ chính xác góc (0–{UnitsDialogEngine.AnglePrecisionCount(_nhap.AngleType) - 1}) <{_nhap.AnglePrecisionIndex}>:",
            Buoc.Huong0 => $"Hướng góc 0° (độ) <{_nhap.BaseAngle.ToString("0.####", CultureInfo.InvariantCulture)}>:",
            _ => $"Đo góc theo chiều kim đồng hồ? [Y/N] <{(_nhap.Clockwise ? "Y" : "N")}>:",
        };
    }

    private static bool DocSo(string t, int min, int max, Action<int> dat)
    {
        // Non-integer or out-of-range text leaves the draft unchanged; for example, length type 6
        // fails the 1–5 check.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) || v < min || v > max) return false;
        dat(v);
        return true;
    }

    private bool DocCo(string t)
    {
        // Y/YES and N/NO are matched without regard to case, and any other word is rejected.
        if (t.Equals("Y", StringComparison.OrdinalIgnoreCase) || t.Equals("YES", StringComparison.OrdinalIgnoreCase)) return Dat(() => _nhap.Clockwise = true);
        if (t.Equals("N", StringComparison.OrdinalIgnoreCase) || t.Equals("NO", StringComparison.OrdinalIgnoreCase)) return Dat(() => _nhap.Clockwise = false);
        return false;
    }

    /// <summary>
    /// Runs an assignment inside the boolean switch expression and always reports success.
    /// </summary>
    private static bool Dat(Action a) { a(); return true; }

    /// <summary>Một dòng tóm tắt đơn vị đang hiệu lực, có chữ mẫu.</summary>
    public static string TomTat(DraftingSettings s)
    {
        var (dai, goc) = UnitFormatter.Sample(LunitsCommand.ResolveCount(s), LuprecCommand.ResolveCount(s),
            AunitsCommand.ResolveCount(s), AuprecCommand.ResolveCount(s));
        // ANGDIR 1 is reported as clockwise, and any other value as counter-clockwise.
        return $"UNITS: chiều dài LUNITS={LunitsCommand.ResolveCount(s)} LUPREC={LuprecCommand.ResolveCount(s)} (mẫu {dai}); " +
               $"góc AUNITS={AunitsCommand.ResolveCount(s)} AUPREC={AuprecCommand.ResolveCount(s)} (mẫu {goc}), " +
               $"ANGBASE={AngbaseCommand.ResolveValue(s).ToString("0.####", CultureInfo.InvariantCulture)}, " +
               $"ANGDIR={(AngdirCommand.ResolveCount(s) == 1 ? "cùng chiều kim đồng hồ" : "ngược chiều kim đồng hồ")}.";
    }
}
