/*
 * Places point markers or block inserts at fixed distances along a line, polyline, circle or arc.
 * The phases run Pick then Length. Typing B at Length detours through BlockName and Align to
 * LengthAfterBlock. The curve, layer and level captured at pick time are carried into
 * ApplyMeasure. ApplyMeasure converts the length into curve fractions and hands creation to
 * DivideMeasureBlock, so it can also be called without the interactive phases.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// MEASURE (ME): line/polyline/circle/arc → point marker (hoặc khối, B) cách đều một chiều dài, tính từ đầu nét.
/// </summary>
public sealed class MeasureCommand : CadCommandBase
{
    /// <summary>
    /// Length and LengthAfterBlock parse the same number. Length only adds the B option.
    /// </summary>
    private enum Phase { Pick, Length, BlockName, Align, LengthAfterBlock }

    private Phase _phase;
    private DivisibleCurve? _curve;
    private Guid _layerId;
    private Guid _levelId;
    private string? _blockName;
    /// <summary>
    /// True means blocks are aligned to the curve. Start resets it so an N answer from an earlier
    /// run does not carry over.
    /// </summary>
    private bool _align = true;

    public override string Name => "MEASURE";

    public override void Start(CommandContext ctx)
    {
        _phase = Phase.Pick;
        _curve = null;
        _blockName = null;
        _align = true;
        ExpectsFreeText = false;
        Prompt = "Chọn đối tượng cần đo chia:";
        ctx.Msg("MEASURE — đặt marker point (hoặc khối, B) cách đều theo chiều dài");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_phase != Phase.Pick) return CommandResult.Continue;
        // The pick tolerance is eight camera-scale units. A miss or an unsupported entity leaves
        // the phase at Pick.
        var hit = SelectionService.PickEntity(ctx.Document, point, ctx.Camera.Scale * 8, ctx.Settings, false, false, false);
        if (hit == null) return CommandResult.Continue;
        if (!DivisibleCurve.TryResolve(hit, out var curve))
        {
            ctx.Msg("MEASURE: chỉ nhận line, polyline, circle hoặc arc.");
            return CommandResult.Continue;
        }
        _curve = curve;
        // New markers or blocks inherit the picked entity's layer and level, not the current ones.
        _layerId = hit.LayerId;
        _levelId = hit.LevelId;
        _phase = Phase.Length;
        ExpectsNumericText = true;
        Prompt = "Chiều dài đoạn hoặc [B=chèn khối]:";
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string raw = (text ?? "").Trim();
        switch (_phase)
        {
            case Phase.Length:
                if (raw.Equals("B", StringComparison.OrdinalIgnoreCase) || raw.Equals("BLOCK", StringComparison.OrdinalIgnoreCase))
                {
                    _phase = Phase.BlockName;
                    ExpectsFreeText = true;
                    ExpectsNumericText = false;
                    Prompt = "Tên khối cần chèn:";
                    return CommandResult.Continue;
                }
                // Any input other than B is treated as the length, so typing a number at the first
                // prompt skips the block questions.
                goto case Phase.LengthAfterBlock;
            case Phase.BlockName:
                if (!DivideMeasureBlock.TryResolveBlockName(ctx, raw, out var ten))
                {
                    ctx.Msg(raw.Length == 0 ? "MEASURE: cần tên khối." : $"MEASURE: không có khối '{raw}' trong bản vẽ.");
                    return CommandResult.Continue;
                }
                _blockName = ten;
                ExpectsFreeText = false;
                _phase = Phase.Align;
                Prompt = "Căn khối theo nét? [Y/N] <Y>:";
                return CommandResult.Continue;
            case Phase.Align:
                var ans = DivideMeasureBlock.DocCanKhoi(raw);
                if (ans == null)
                {
                    ctx.Msg("MEASURE: trả lời Y (căn theo nét) hoặc N.");
                    return CommandResult.Continue;
                }
                _align = ans.Value;
                _phase = Phase.LengthAfterBlock;
                ExpectsNumericText = true;
                Prompt = "Chiều dài đoạn:";
                return CommandResult.Continue;
            case Phase.LengthAfterBlock:
                // Empty text keeps waiting for a length instead of cancelling.
                if (raw.Length == 0) return CommandResult.Continue;
                if (!NumberInput.TryParse(raw, out var len) || !(len > 0) || !double.IsFinite(len))
                {
                    ctx.Msg("MEASURE: chiều dài phải > 0.");
                    return CommandResult.Continue;
                }
                if (_curve == null) return CommandResult.Cancelled;
                return ApplyMeasure(ctx, _curve, len, _blockName, _align, _layerId, _levelId);
            default:
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Only the Align prompt treats Enter as an answer, passing empty text to DocCanKhoi. In every
    /// other phase, Enter returns Completed and creates nothing.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
        => _phase == Phase.Align ? OnText("", ctx) : CommandResult.Completed;

    /// <summary>Các phân số dọc nét tại len, 2·len … (bỏ điểm cuối của nét hở; nét kín không lặp điểm đầu).</summary>
    public static List<double> Fractions(DivisibleCurve curve, double len)
    {
        var ra = new List<double>();
        // The loop stops strictly before the full length, so the end of the curve is never marked.
        // Length 10 with len 3 gives 0.3, 0.6 and 0.9. Length 9 with len 3 gives only 1/3 and 2/3,
        // because 9 is not below 9 − 1e-9. A len longer than the curve gives an empty list.
        for (int i = 1; i * len < curve.Length - 1e-9; i++) ra.Add(i * len / curve.Length);
        return ra;
    }

    public static CommandResult ApplyMeasure(CommandContext ctx, DivisibleCurve curve, double len, string? blockName, bool align, Guid layerId, Guid levelId)
    {
        // A zero-length curve is rejected first because Fractions divides by the curve length.
        if (curve.Length < 1e-9)
        {
            ctx.Msg("MEASURE: đối tượng có độ dài 0.");
            return CommandResult.Cancelled;
        }
        var fractions = Fractions(curve, len);
        if (blockName != null)
        {
            var blocks = DivideMeasureBlock.ChenKhoi(ctx, curve, fractions, blockName, align, layerId, levelId, "MEASURE");
            ctx.Msg($"MEASURE: {blocks.Count} khối '{blockName}' cách {len:0.####}.");
            ctx.Redraw();
            return CommandResult.Completed;
        }
        var created = DivideMeasureBlock.DatDiem(ctx, curve, fractions, layerId, levelId, "MEASURE");
        ctx.Msg($"MEASURE: {created.Count} marker point cách {len:0.####}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
