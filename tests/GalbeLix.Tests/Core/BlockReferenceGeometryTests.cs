/*
 * Checks that a block reference with insertion, rotation, Scale and a separate Y factor maps
 * content points the same way as the composed transform, and that VeHeToaDoKhoi maps them back. A
 * second test places an attribute and text for plain and mirrored inserts.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using static GalbeLix.Tests.Core.EntityGeometryTests;

namespace GalbeLix.Tests.Core;

/// <summary>A block reference moves, turns, scales and mirrors its content exactly as the transform would.</summary>
public class BlockReferenceGeometryTests
{
    [Fact]
    public void Block_reference_maps_its_content_like_the_transform_itself()
    {
        // TiLeY = 1.5 sets the Y factor apart from Scale; after the one doubling by Scale2 the
        // asserts expect Scale 4 and ScaleY 6, which is 1.5 times the Scale.
        var br = new CadBlockReference { BlockName = "K", Insertion = new(3, 1), RotationRad = 0.3, Scale = 2, TiLeY = 1.5 };
        var local = new[] { new Vec2(0, 0), new Vec2(1, 0), new Vec2(0, 1), new Vec2(2, -3) };

        foreach (var map in new Func<Vec2, Vec2>[] { Move, Rotate90, Scale2, MirrorY })
        {
            // Expected points use the placement from before Transform, then the map, so the
            // reference must reproduce map-after-placement.
            var expected = local.Select(q => map(br.RaToaDoBanVe(q))).ToList();
            br.Transform(map);
            for (int i = 0; i < local.Length; i++) Near(expected[i], br.RaToaDoBanVe(local[i]));
            for (int i = 0; i < local.Length; i++) Near(local[i], br.VeHeToaDoKhoi(br.RaToaDoBanVe(local[i])));
        }
        Assert.True(br.SoiGuong);
        Assert.Equal(4, br.Scale, 9);
        Assert.Equal(6, br.ScaleY, 9);
    }

    [Fact]
    public void Attributes_take_the_insert_value_and_turn_with_it_but_stay_readable_when_mirrored()
    {
        var def = new CadAttributeDef { Tag = "SO", DefaultValue = "?", Position = new(1, 0), Height = 2 };
        var br = new CadBlockReference { BlockName = "K", Insertion = new(10, 0), RotationRad = Math.PI / 2, Scale = 3 };
        // The value is stored under "so" while the tag is "SO", so the asserts expect the value
        // lookup to ignore case.
        br.AttributeValues["so"] = "A-12";
        br.AttributeOverrides["SO"] = new AttributeOverride { Height = 4 };

        var a = br.ThuocTinhTheoBanChen(def);
        Assert.Equal(("A-12", 4.0, "A-12"), (a.DefaultValue, a.Height, a.DisplayText));
        Assert.Equal("?", def.DefaultValue);

        a.Transform(br.BienHinh);
        br.DuaChuTheoBanChen(a);
        // Trace: (1,0) scaled by 3 gives (3,0), a 90° turn gives (0,3), and the insertion (10,0)
        // gives (10,3); the override height 4 times 3 gives 12.
        Near(new(10, 3), a.Position);
        Assert.Equal(90, a.RotationDeg, 6);
        Assert.Equal(12, a.Height, 6);

        // Mirrored insert without MIRRTEXT: the text still reads forwards, justified to the other side.
        var m = new CadBlockReference { BlockName = "K", SoiGuong = true };
        var t = new CadText { Content = "AB", Height = 2, Justify = TextJustify.Left };
        m.DuaChuTheoBanChen(t);
        Assert.Equal((0.0, TextJustify.Right, TextMirror.None), (t.RotationDeg, t.Justify, t.Mirror));
        var t2 = new CadText { Content = "AB", Height = 2 };
        // With lat set, the text keeps the mirror as TextMirror.Backward.
        m.DuaChuTheoBanChen(t2, lat: true);
        Assert.Equal(TextMirror.Backward, t2.Mirror);
    }
}
