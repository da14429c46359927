/*
 * Records a CIRCLE as a macro saved in a temporary folder and checks that saving registers the
 * macro name as a command; running that command adds a second circle of radius 10.
 */
using GalbeLix.Core.Entities;
using static GalbeLix.Tests.Commands.LenhPhien;

namespace GalbeLix.Tests.Commands;

public class ActionRecorderCommandTests
{
    [Fact]
    public void RecordedMacroReplaysAsCommand()
    {
        var thuMuc = Directory.CreateTempSubdirectory("glx").FullName;
        // A fresh name each run: saved macros in the user's own store are registered at start-up.
        var ten = "VT" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        // ACTRECPATH points macro storage at the temporary folder, and ACTSTOP takes the macro
        // name.
        var s = new LenhPhien().Run("ACTRECPATH", thuMuc)
            .Run("ACTRECORD", "ON").Run("CIRCLE", P(0, 0), "10").Run("ACTSTOP", ten);
        // The session log is the failure message, so a failed save shows what the commands
        // reported.
        Assert.True(File.Exists(Path.Combine(thuMuc, ten + ".json")), string.Join("\n", s.Log));
        Assert.True(s.Engine.IsRegistered(ten));
        s.Run(ten);
        var c = s.All<CadCircle>();
        Assert.Equal(2, c.Count);
        Assert.All(c, x => Assert.Equal(10, x.Radius));
    }
}
