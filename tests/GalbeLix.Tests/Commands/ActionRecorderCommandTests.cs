using GalbeLix.Core.Entities;
using static GalbeLix.Tests.Commands.LenhPhien;

namespace GalbeLix.Tests.Commands;

public class ActionRecorderCommandTests
{
    [Fact]
    public void RecordedMacroReplaysAsCommand()
    {
        var thuMuc = Directory.CreateTempSubdirectory("glx").FullName;
        var s = new LenhPhien().Run("ACTRECPATH", thuMuc)
            .Run("ACTRECORD", "ON").Run("CIRCLE", P(0, 0), "10").Run("ACTSTOP", "VETRON");
        Assert.True(File.Exists(Path.Combine(thuMuc, "VETRON.json")), string.Join("\n", s.Log));
        Assert.True(s.Engine.IsRegistered("VETRON"));
        s.Run("VETRON");
        var c = s.All<CadCircle>();
        Assert.Equal(2, c.Count);
        Assert.All(c, x => Assert.Equal(10, x.Radius));
    }
}
