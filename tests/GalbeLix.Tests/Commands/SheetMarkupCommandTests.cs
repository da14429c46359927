/*
 * Checks that SHEETSET syncs named layouts into a sheet set and numbers them with a prefix, and
 * that MARKUP places a review note at a point.
 */
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using static GalbeLix.Tests.Commands.LenhPhien;

namespace GalbeLix.Tests.Commands;

public class SheetMarkupCommandTests
{
    [Fact]
    public void SheetsetSyncsLayoutsAndNumbersWithPrefix()
    {
        var s = new LenhPhien().Run("LAYOUT", "N", "MatBang").Run("LAYOUT", "N", "MatDung")
            .Run("SHEETSET", "DB").Run("SHEETSET", "TP KT-");
        var set = SheetsetCommand.SheetSetOf(s.Ctx);
        Assert.Equal(s.Doc.NamedLayouts.Count, set.Count);
        Assert.NotEqual(set.Find("MatBang").Number, set.Find("MatDung").Number);
        Assert.All(set.Sheets, r => Assert.StartsWith("KT-", r.Number));
    }

    [Fact]
    public void MarkupAddsReviewNoteAtPoint()
    {
        // The MARKUP answers are the TH option, a point, the note text and an author; the
        // resulting text contains the note.
        var s = new LenhPhien().Run("MARKUP", "TH", P(100, 200), "Sua cua so", "KTS");
        Assert.Contains("Sua cua so", s.One<CadText>().Content);
    }
}
