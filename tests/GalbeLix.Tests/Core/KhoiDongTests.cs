/*
 * ApThamSo builds output entities from a block definition and a reference's parameter values. It
 * applies stretch, lookup, visibility, flip, array and rotate actions. Khoi builds the shared
 * definition: a 100-long horizontal line, a vertical line at its end, a distance parameter W and a
 * stretch action. The second test adds parameters and actions to one definition in turn, so each
 * assert sees everything added before it.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Tests.Core;

/// <summary>The dynamic-block evaluator: actions follow parameter values; lookups, visibility, flip, array and rotation.</summary>
public class KhoiDongTests
{
    /// <summary>
    /// The frame (90,-10)–(110,30) holds day's End and both ends of dung, but not day's Start, so
    /// the stretch lengthens day and shifts dung.
    /// </summary>
    private static (BlockDefinition, CadLine, CadLine) Khoi()
    {
        var day = new CadLine { Start = new(0, 0), End = new(100, 0) };
        var dung = new CadLine { Start = new(100, 0), End = new(100, 20) };
        var def = new BlockDefinition { Name = "K", Entities = [day, dung] };
        def.Parameters.Add(new BlockParameter { Name = "W", Kind = BlockParamKind.Distance, BasePoint = new(0, 0), HandlePoint = new(100, 0), DefaultValue = "100", ValueIncrement = 10 });
        def.Actions.Add(new BlockAction { ParameterName = "W", Kind = BlockActionKind.Stretch, TargetIds = [day.Id, dung.Id], FrameMin = new(90, -10), FrameMax = new(110, 30) });
        return (def, day, dung);
    }

    [Fact]
    public void Stretch_follows_the_distance_value_and_leaves_the_definition_alone()
    {
        var (def, day, dung) = Khoi();
        var chen = new CadBlockReference { BlockName = "K" };
        chen.ParameterValues["W"] = "150";
        // W = 150 is 50 past the default 100, so points in the frame move +50 in X.
        var ra = KhoiDong.ApThamSo(def, chen).ToList();
        Assert.Equal(new Vec2(150, 0), ((CadLine)ra.Single(e => e.Id == day.Id)).End);
        Assert.Equal(new Vec2(150, 20), ((CadLine)ra.Single(e => e.Id == dung.Id)).End);
        // The source line keeps End (100,0), so the outputs are separate copies.
        Assert.Equal(new Vec2(100, 0), day.End);
        Assert.Equal(150, KhoiDong.KhoangCachHienTai(chen, def.Parameters[0]));
        chen.ParameterValues["W"] = "143";
        // 143 becomes 140, a multiple of ValueIncrement 10.
        Assert.Equal(140, KhoiDong.KhoangCachHienTai(chen, def.Parameters[0]));
    }

    [Fact]
    public void Visibility_lookup_flip_array_and_rotation()
    {
        var (def, day, dung) = Khoi();
        def.Parameters.Add(new BlockParameter { Name = "Hien", Kind = BlockParamKind.Visibility, DefaultValue = "Day" });
        def.VisibilityStates.Add(new BlockVisibilityState { Name = "Day", VisibleIds = [day.Id] });
        def.VisibilityStates.Add(new BlockVisibilityState { Name = "Ca", VisibleIds = [day.Id, dung.Id] });
        def.Parameters.Add(new BlockParameter { Name = "Bang", Kind = BlockParamKind.Lookup, DefaultValue = "Nho",
            LookupRows = [new BlockLookupRow { Label = "Nho", Values = { ["W"] = "100", ["Hien"] = "Day" } },
                          new BlockLookupRow { Label = "To", Values = { ["W"] = "200", ["Hien"] = "Ca" } }] });
        var chen = new CadBlockReference { BlockName = "K" };
        // With no values set, Bang defaults to Nho, whose row sets Hien to Day, so only day is
        // shown.
        Assert.Single(KhoiDong.ApThamSo(def, chen));
        chen.ParameterValues["Bang"] = "To";
        var ra = KhoiDong.ApThamSo(def, chen).ToList();
        Assert.Equal(2, ra.Count);
        Assert.Equal(new Vec2(200, 0), ((CadLine)ra[0]).End);

        // The flip line runs through (0,-10) and (0,10), the Y axis, so day's End (200,0) becomes
        // (-200,0).
        def.Parameters.Add(new BlockParameter { Name = "Lat", Kind = BlockParamKind.Flip, BasePoint = new(0, -10), HandlePoint = new(0, 10), DefaultValue = "0" });
        def.Actions.Add(new BlockAction { ParameterName = "Lat", Kind = BlockActionKind.Flip });
        chen.ParameterValues["Lat"] = "1";
        ra = KhoiDong.ApThamSo(def, chen).ToList();
        Assert.Equal(new Vec2(-200, 0), ((CadLine)ra[0]).End);

        var def2 = new BlockDefinition { Name = "A", Entities = [new CadLine { End = new(0, 5) }] };
        def2.Parameters.Add(new BlockParameter { Name = "L", Kind = BlockParamKind.Distance, BasePoint = new(0, 0), HandlePoint = new(10, 0), DefaultValue = "10" });
        def2.Actions.Add(new BlockAction { ParameterName = "L", Kind = BlockActionKind.Array, ColumnSize = 10 });
        def2.Parameters.Add(new BlockParameter { Name = "R", Kind = BlockParamKind.Rotation, BasePoint = new(0, 0), HandlePoint = new(10, 0), DefaultValue = "0" });
        def2.Actions.Add(new BlockAction { ParameterName = "R", Kind = BlockActionKind.Rotate });
        var c2 = new CadBlockReference { BlockName = "A" };
        c2.ParameterValues["L"] = "35";
        // L = 35 with ColumnSize 10 gives 3 lines from the single source line.
        Assert.Equal(3, KhoiDong.ApThamSo(def2, c2).Count());
        // The 90° turn about (0,0) takes the first line's End from (0,5) to (-5,0).
        c2.ParameterValues["R"] = "90";
        var quay = KhoiDong.ApThamSo(def2, c2).Cast<CadLine>().ToList();
        Assert.Equal(-5, quay[0].End.X, 6);
        Assert.Equal(new Vec2(0, 10).X, KhoiDong.QuaXoay(def2, c2, new Vec2(10, 0)).X, 6);
        // Every action of def2 names an existing parameter and nothing is reported; an action
        // naming Khong, which no parameter has, gives exactly one entry.
        Assert.Empty(KhoiDong.SoatKhoiDong(def2));
        def2.Actions.Add(new BlockAction { ParameterName = "Khong", Kind = BlockActionKind.Move });
        Assert.Single(KhoiDong.SoatKhoiDong(def2));
    }
}
