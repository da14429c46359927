/*
 * Checks acad.pgp-style aliases through a script and the MULTIPLE prefix, which keeps starting the
 * same command again.
 */
using GalbeLix.Core.Entities;
using static GalbeLix.Tests.Commands.LenhPhien;

namespace GalbeLix.Tests.Commands;

/// <summary>Bí danh acad.pgp và MULTIPLE.</summary>
public class AliasMultipleCommandTests
{
    [Fact]
    public void PgpAliasesStartTheirCommands()
    {
        // L draws one line and C draws a circle. M moves ALL by (0,50) and CO copies ALL by
        // (1000,0), giving two lines and circles at (0,50) and (1000,50).
        var s = new LenhPhien().Script("L", "0,0", "100,0", "", "C", "0,0", "10", "M", "ALL", "", "0,0", "0,50", "", "CO", "ALL", "", "0,0", "1000,0", "");
        Assert.Equal(2, s.All<CadLine>().Count);
        Assert.Equal(2, s.All<CadCircle>().Count);
        Assert.Contains(s.All<CadCircle>(), c => c.Center == P(0, 50));
        Assert.Contains(s.All<CadCircle>(), c => c.Center == P(1000, 50));
    }

    [Fact]
    public void MultipleRepeatsCommandUntilCancelled()
    {
        var s = new LenhPhien().Run("MULTIPLE", "CIRCLE", P(0, 0), "5", P(100, 0), "5", P(200, 0), "5");
        Assert.Equal(3, s.All<CadCircle>().Count);
        // After three circles, CIRCLE is still active and waiting for a fourth; Cancel ends the
        // repeat and clears MultipleCommandName.
        Assert.Equal("CIRCLE", s.Engine.Active?.Name);
        s.Engine.Cancel(s.Ctx);
        Assert.Null(s.Engine.MultipleCommandName);
    }
}
