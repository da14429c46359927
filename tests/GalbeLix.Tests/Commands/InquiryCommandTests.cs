/*
 * Tests for CAL and the inquiry commands. Each runs a command and then checks, through Said, that
 * some entry in the session log contains an expected fragment.
 */
using GalbeLix.Core.Entities;
using static GalbeLix.Tests.Commands.LenhPhien;

namespace GalbeLix.Tests.Commands;

/// <summary>CAL và các lệnh hỏi: DIST, AREA, ID, LIST, MEASUREGEOM.</summary>
public class InquiryCommandTests
{
    /// <summary>
    /// On failure, the message lists the whole log so the mismatch can be seen.
    /// </summary>
    private static void Said(LenhPhien s, string x) => Assert.True(s.Said(x), x + " ∉\n" + string.Join("\n", s.Log));

    [Fact]
    public void CalEvaluatesExpression() => Said(new LenhPhien().Run("CAL", "2*(3+4)+sqrt(16)"), "18");

    [Fact]
    public void DistReportsLengthAndDeltas()
    {
        // A 30-40-50 right triangle, so the length is exactly 50.
        var s = new LenhPhien().Run("DIST", P(0, 0), P(30, 40));
        Said(s, "Khoảng cách = 50");
        Said(s, "Delta X = 30");
    }

    [Fact]
    public void AreaOfPickedVertices() => Said(new LenhPhien().Run("AREA", P(0, 0), P(100, 0), P(100, 50), P(0, 50), ""), "5000");

    [Fact]
    public void IdReportsCoordinates() => Said(new LenhPhien().Run("ID", P(12, 34)), "X = 12");

    [Fact]
    public void ListDescribesSelectedCircle()
    {
        var s = new LenhPhien().Run("CIRCLE", P(0, 0), "10");
        // Clearing the log first makes sure the match comes from LIST and not from output left by
        // CIRCLE.
        s.Log.Clear();
        Said(s.Run("LIST", "ALL", ""), "bán kính  10");
    }

    [Fact]
    public void ListpropertiesAreaFollowsArcSegments()
    {
        // The arc segment from (100, 0) to (100, 100) has centre (100, 50) and radius 50. Area =
        // 100·100 + π·50²/2 = 10000 + 3926.991 = 13926.991, so the bulge has to be counted.
        var s = new LenhPhien().Run("PLINE", P(0, 0), P(100, 0), "A", P(100, 100), "L", P(0, 100), "C");
        s.One<CadPolyline>().IsSelected = true;
        Said(s.Run("LISTPROPERTIES", ""), "Area         = 13926.991");
    }

    [Fact]
    public void MeasuregeomRadiusOfCircle() => Said(new LenhPhien().Run("CIRCLE", P(0, 0), "10").Run("MEASUREGEOM", "R", P(10, 0)), "Bán kính = 10");
}
