/*
 * Runs .scr files through the engine the same way as typed input. SCRIPT takes a file, RSCRIPT
 * runs the last script again, and RESUME continues a script that stopped on a failing line.
 */
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;

namespace GalbeLix.Tests.Commands;

/// <summary>SCRIPT, RSCRIPT, RESUME: tệp .scr chạy qua engine như gõ tay.</summary>
public class ScriptCommandTests
{
    /// <summary>
    /// Each call makes its own temporary folder, so scripts from different tests never share a
    /// file.
    /// </summary>
    private static string Tep(params string[] dong)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("glx").FullName, "ve.scr");
        File.WriteAllLines(path, dong);
        return path;
    }

    [Fact]
    public void ScriptFileDrawsThroughEngineWithBlankLineAsEnter()
    {
        // The "; ve thu" line is skipped as a comment. The blank line acts as Enter and ends LINE
        // after two segments, and CIRCLE then completes with radius 10.
        var s = new LenhPhien().Run("SCRIPT", Tep("; ve thu", "LINE", "0,0", "100,0", "100,100", "", "CIRCLE", "50,50", "10"));
        Assert.Equal(2, s.All<CadLine>().Count);
        Assert.Equal(10, s.One<CadCircle>().Radius);
        Assert.Null(s.Engine.Active);
    }

    [Fact]
    public void RscriptRunsLastScriptAgain()
    {
        // The helper runs the script once and RSCRIPT runs it again, giving two circles.
        var s = new LenhPhien().Script("CIRCLE", "0,0", "10").Run("RSCRIPT");
        Assert.Equal(2, s.All<CadCircle>().Count);
    }

    [Fact]
    public void ResumeContinuesAfterFailedLine()
    {
        // The unknown command KHONGCO stops the script before CIRCLE. Resolve then reports that it
        // can resume, and RESUME runs the remaining lines.
        var s = new LenhPhien().Script("KHONGCO", "CIRCLE", "0,0", "10");
        Assert.Empty(s.All<CadCircle>());
        Assert.True(ResumeCommand.Resolve(s.Ctx)!.CanResume);
        s.Run("RESUME");
        Assert.Single(s.All<CadCircle>());
    }
}
