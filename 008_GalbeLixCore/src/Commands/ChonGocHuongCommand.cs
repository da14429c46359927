/*
 * Waits for two points and stores in Goc the direction from the first point to the second, as an
 * angle normalised to [0, 360). The first point starts a rubber band from it. A second point
 * closer than 1e-12 is ignored, so the command keeps waiting. Enter finishes with Goc left null.
 */
using System.Globalization;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

public sealed class ChonGocHuongCommand : ChonDiemCommand
{
    private Vec2? _a;

    public override string Name => "CHONGOCHUONG";

    public double? Goc { get; private set; }

    /// <summary>Gợi ý cho vùng vẽ khi đang chờ điểm thứ hai: gốc của hướng; null khi chưa có.</summary>
    public string? AngleHint() => _a is { } a
        ? string.Format(CultureInfo.InvariantCulture, "{0:0.####}, {1:0.####}", a.X, a.Y)
        : null;

    public override void Start(CommandContext ctx)
    {
        base.Start(ctx);
        _a = null;
        Goc = null;
        Prompt = "Chỉ điểm thứ nhất:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (!_a.HasValue)
        {
            _a = point;
            RubberBandFrom = point;
            Prompt = "Chỉ điểm thứ hai:";
            return CommandResult.Continue;
        }

        var a = _a.Value;
        if (Vec2.Distance(a, point) < 1e-12)
            return CommandResult.Continue;

        // After % 360 a negative result stays negative, so it is shifted up: a result of -90
        // becomes 270.
        var g = AuprecCommand.GocToanHoc(a, point) % 360;
        if (g < 0)
            g += 360;

        // Rounding to nine decimals can turn 359.9999999999 into 360, which is then stored as 0 so
        // the range stays half-open.
        g = Math.Round(g, 9);
        Goc = g >= 360 ? 0 : g;
        Trang = TrangThai.Xong;
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        Trang = TrangThai.Xong;
        return CommandResult.Completed;
    }
}
