using GalbeLix.Core.Entities;
using static GalbeLix.Tests.Commands.LenhPhien;

namespace GalbeLix.Tests.Commands;

/// <summary>Khối và thuộc tính: BLOCK, INSERT, ATTDEF, ATTEDIT, BATTMAN, ATTSYNC, BURST.</summary>
public class BlockCommandTests
{
    /// <summary>Khối "CUA" gồm một đường và thuộc tính SO mặc định "1", gốc tại (0,0).</summary>
    private static LenhPhien KhoiCoThuocTinh() => new LenhPhien()
        .Run("LINE", P(0, 0), P(100, 0), "")
        .Run("ATTDEF", "", "SO", "So cua", "1", P(0, 50), "", "")
        .Run("BLOCK", "CUA", P(0, 0), "ALL", "");

    [Fact]
    public void BlockCollectsSelectionIntoDefinition()
    {
        var s = KhoiCoThuocTinh();
        var def = s.Doc.Blocks["CUA"];
        Assert.Single(def.Entities.OfType<CadLine>());
        Assert.Single(def.Entities.OfType<CadAttributeDef>());
        // BLOCK removes the selected entities from the drawing and leaves one reference at the
        // base point (0,0).
        Assert.Empty(s.All<CadLine>());
        Assert.Equal(P(0, 0), s.One<CadBlockReference>().Insertion);
    }

    /// <summary>
    /// The test matches on the insertion point because a reference from the BLOCK step already sits
    /// at the origin.
    /// </summary>
    private static CadBlockReference BanChen(LenhPhien s) => s.All<CadBlockReference>().Single(b => b.Insertion == P(1000, 0));

    [Fact]
    public void InsertPlacesReferenceWithDefaultAttribute()
    {
        var s = KhoiCoThuocTinh().Run("INSERT", "CUA", P(1000, 0), "");
        var br = BanChen(s);
        Assert.Equal(("CUA", P(1000, 0)), (br.BlockName, br.Insertion));
        Assert.Equal("1", br.AttributeValues["SO"]);
    }

    [Fact]
    public void AtteditChangesAttributeValueOfPickedInsert()
    {
        // ATTEDIT picks the insert, types the new value and ends with Enter.
        var s = KhoiCoThuocTinh().Run("INSERT", "CUA", P(1000, 0), "").Run("ATTEDIT", P(1000, 0), "D12", "");
        Assert.Equal("D12", BanChen(s).AttributeValues["SO"]);
    }

    [Fact]
    public void BattmanRenamesTagInDefinition()
    {
        // The BATTMAN answers are the block, the T option, the old tag and the new tag.
        var s = KhoiCoThuocTinh().Run("BATTMAN", "CUA", "T", "SO", "MA");
        Assert.Equal("MA", s.Doc.Blocks["CUA"].Entities.OfType<CadAttributeDef>().Single().Tag);
    }

    [Fact]
    public void AttsyncAddsNewDefinitionTagsToInserts()
    {
        var s = KhoiCoThuocTinh().Run("INSERT", "CUA", P(1000, 0), "");
        var def = s.Doc.Blocks["CUA"];
        // A clone of the existing definition gets a new tag and default and is added straight to
        // the block, so only ATTSYNC can give the earlier insert RONG = "900".
        var moi = (CadAttributeDef)def.Entities.OfType<CadAttributeDef>().Single().CloneEntity();
        moi.Tag = "RONG"; moi.DefaultValue = "900";
        def.Entities.Add(moi);
        s.Run("ATTSYNC", "CUA");
        Assert.Equal("900", BanChen(s).AttributeValues["RONG"]);
    }

    [Fact]
    public void BurstLeavesGeometryAndAttributeAsText()
    {
        var s = KhoiCoThuocTinh().Run("INSERT", "CUA", P(1000, 0), "").Run("BURST", P(1000, 0), "");
        Assert.DoesNotContain(s.All<CadBlockReference>(), b => b.Insertion == P(1000, 0));
        // After BURST the line is moved to the insert: 100 + 1000 = 1100. The attribute becomes
        // text holding its value "1", and the line inside the origin reference does not count as a
        // second line.
        Assert.Equal(P(1100, 0), s.One<CadLine>().End);
        Assert.Equal("1", s.One<CadText>().Content);
    }
}
