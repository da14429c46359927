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
        Assert.Null(s.Doc.PhienSoanKhoi);
    }
}
