/*
 * DIST and ID are point-picking commands that report measurements as messages, with lengths
 * formatted by LuprecCommand.DinhDangDoDai using ctx.Settings. DIST needs two points: it keeps the
 * first in a field and draws a rubber band from it, then reports the distance, the XY angle and
 * the signed deltas. ID reports the coordinates of a single point.
 */
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>DIST — đo khoảng cách XY, DX/DY, góc trong mặt phẳng XY.</summary>
public sealed class DistCommand : CadCommandBase
{
    /// <summary>
    /// Null until the first point is picked. Whether it has a value decides which branch OnPoint
    /// takes.
    /// </summary>
    private Vec2? _a;

    public override bool BoTapChonSanKhiBatDau => true;
    public override string Name => "DIST";

    public override void Start(CommandContext ctx)
    {
        // Cleared on every start, so a restarted DIST asks for the first point again instead of
        // reusing an old one.
        _a = null;
        Prompt = "Chỉ điểm thứ nhất:";
        ctx.Msg("DIST");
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
        // For example, first point (0,0) and second (3,4) gives a distance of 5, Delta X = 3 and
        // Delta Y = 4. The deltas are second minus first, so they are negative when the second
        // point lies left of or below the first.
        var d = Vec2.Distance(_a.Value, point);
        ctx.Msg($"Khoảng cách = {LuprecCommand.DinhDangDoDai(d, ctx.Settings)}{Drafting.UnitFormatter.LengthSuffix(ctx.Settings)}, góc trong mặt phẳng XY = {AuprecCommand.DinhDangGoc(AuprecCommand.GocToanHoc(_a.Value, point), ctx.Settings)}");
        ctx.Msg("Delta X = " + LuprecCommand.DinhDangDoDai(point.X - _a.Value.X, ctx.Settings) +
                "  Delta Y = " + LuprecCommand.DinhDangDoDai(point.Y - _a.Value.Y, ctx.Settings));
        return CommandResult.Completed;
    }
}

/// <summary>ID — hiện toạ độ X, Y của một điểm.</summary>
public sealed class IdCommand : CadCommandBase
{
    public override string Name => "ID";

    public override void Start(CommandContext ctx)
    {
        Prompt = "Chỉ một điểm:";
        ctx.Msg("ID");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        ctx.Msg("X = " + LuprecCommand.DinhDangDoDai(point.X, ctx.Settings) +
                "  Y = " + LuprecCommand.DinhDangDoDai(point.Y, ctx.Settings));
        return CommandResult.Completed;
    }
}
