/*
 * Builds dynamic blocks in the block editor (BEDIT, BPARAMETER, BACTION, BCLOSE S) and checks that
 * the parameters and actions are saved into the definition and that a changed parameter value
 * stays in effect through EXPLODE.
 */
using GalbeLix.Core.Entities;
using static GalbeLix.Tests.Commands.LenhPhien;

namespace GalbeLix.Tests.Commands;

public class DynamicBlockCommandTests
{
    [Fact]
    public void BeditRotationParameterAndActionSavedOnBclose()
    {
        var s = new LenhPhien().Run("LINE", P(0, 0), P(100, 0), "").Run("BLOCK", "CUA", P(0, 0), "ALL", "")
            .Run("BEDIT", "CUA")
            .Run("BPARAMETER", "R", P(0, 0), "100", "", P(0, -20), "")
            .Run("BACTION", "Angle1", P(50, 0), "")
            .Run("BCLOSE", "S");
        var def = s.Doc.Blocks["CUA"];
        var p = Assert.Single(def.Parameters);
        Assert.Equal(("Angle1", BlockParamKind.Rotation), (p.Name, p.Kind));
        var a = Assert.Single(def.Actions);
        Assert.Equal(("Angle1", BlockActionKind.Rotate), (a.ParameterName, a.Kind));
        Assert.Equal(def.Entities.OfType<CadLine>().Single().Id, Assert.Single(a.TargetIds));
        // BCLOSE S saves and ends the block-editing session, so PhienSoanKhoi is null afterwards.
        Assert.Null(s.Doc.PhienSoanKhoi);
    }

    [Fact]
    public void ExplodeDynamicInsertKeepsParameterValues()
    {
        // A linear parameter from (0,0) to (1000,0) with a stretch action over ALL. The insert at
        // (3000,0) gets Distance1 = 1500 through THAMSO, so after EXPLODE a line ends at 3000 +
        // 1500 = 4500.
        var s = new LenhPhien().Run("LINE", P(0, 0), P(1000, 0), "").Run("LINE", P(0, 0), P(0, 500), "")
            .Run("BLOCK", "KE", P(0, 0), "ALL", "")
            .Run("BEDIT", "KE")
            .Run("BPARAMETER", "L", P(0, 0), P(1000, 0), P(500, -50), "")
            .Run("BACTION", "Distance1", "S", "ALL", "")
            .Run("BCLOSE", "S")
            .Run("INSERT", "KE", P(3000, 0), "")
            .Run("THAMSO", P(3000, 250), "", "Distance1", "1500")
            .Run("EXPLODE", P(3000, 250), "");
        Assert.Contains(s.All<CadLine>(), l => (l.End - P(4500, 0)).Length < 1e-6);
    }
}
