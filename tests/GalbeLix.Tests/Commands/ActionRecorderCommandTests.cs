using GalbeLix.Core.Entities;
using static GalbeLix.Tests.Commands.LenhPhien;

namespace GalbeLix.Tests.Commands;

public class ActionRecorderCommandTests
{
    [Fact]
    public void RecordedMacroReplaysAsCommand()
    {
        var s = new LenhPhien().Run("ACTRECORD", "ON").Run("CIRCLE", P(0, 0), "10").Run("ACTSTOP", "VETRON");
        Assert.True(s.Engine.IsRegistered("VETRON"), string.Join("\n", s.Log));
        s.Run("VETRON");
        var c = s.All<CadCircle>();
        Assert.Equal(2, c.Count);
        Assert.All(c, x => Assert.Equal(10, x.Radius));
    }
}
