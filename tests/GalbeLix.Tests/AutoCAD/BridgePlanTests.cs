/*
 * Builds AutoCAD bridge plans from AEC data. The constructor registers BRIDGEPLAN and ADBRIDGE and
 * draws a model with one wall, a door on that wall and a column. The tests check the order of the
 * BRIDGEPLAN log, planning from a saved project JSON and from an .aec.json side car written next
 * to a DWG, and the errors for an unsupported source, a missing source and a door without its host
 * wall. xUnit creates a new instance for each test, so every test starts from this same
 * three-element model.
 */
using GalbeLix.Aec.Commands;
using GalbeLix.Aec.Entities;
using GalbeLix.AutoCAD;
using GalbeLix.IO;
using GalbeLix.IO.Dwg;
using GalbeLix.Tests.Aec;
using GalbeLix.Tests.IO;
using static GalbeLix.Tests.Aec.AecPhien;

namespace GalbeLix.Tests.AutoCAD;

[Collection("Aec")]
public class BridgePlanTests
{
    private readonly AecPhien _s = new();

    /// <summary>Lõi và Aec đăng ký như MainWindow, rồi BRIDGEPLAN/ADBRIDGE; một tường có cửa đi và một cột.</summary>
    public BridgePlanTests()
    {
        _s.Engine.RegisterMany(new[] { "BRIDGEPLAN", "ADBRIDGE" }, () => new BridgePlanCommand());
        // The door at (1000,50) is placed close to the wall from (0,0) to (5000,0), and the plans
        // below list that wall as the door's host.
        _s.Run("WALL", P(0, 0), P(5000, 0), "").Run("DOOR", P(1000, 50)).Run("COLUMN", P(0, 3000));
    }

    /// <summary>
    /// Single() throws if a test ever ends up with more than one wall, so the id always refers to
    /// the door's host.
    /// </summary>
    private Guid WallId => _s.All<AecWall>().Single().Id;

    [Fact]
    public void Bridgeplan_prints_the_count_and_walls_before_the_doors_they_host()
    {
        _s.Log.Clear();
        _s.Run("BRIDGEPLAN");

        // The log shows three intents: the wall comes first and the door comes after its host,
        // with the column in between.
        Assert.StartsWith("BRIDGEPLAN: 3 intent(s)", _s.Log[0]);
        Assert.Equal($"  [1] ADWALL src={WallId}", _s.Log[1]);
        Assert.StartsWith("  [2] ADCOLUMN", _s.Log[2]);
        Assert.StartsWith("  [3] ADDOOR", _s.Log[3]);
        // BRIDGEPLAN finishes within the one Run and leaves no active command.
        Assert.Null(_s.Engine.Active);
    }

    [Fact]
    public void A_saved_project_plans_the_door_on_its_wall()
    {
        using var tam = new TempDir();
        string path = tam.File("nha.zalletia.json");
        new ProjectJsonStore().Save(_s.Doc, AecCommandBootstrap.Styles, path);

        var ops = AdCommandContracts.PlanBridgeImport(path);

        // The plan from the saved project has the same three commands in the same order, and the
        // door carries its wall's id as HostWallSourceId.
        Assert.Equal(["ADWALL", "ADCOLUMN", "ADDOOR"], ops.Select(o => o.Command));
        Assert.Equal(WallId, ops[2].Parameters[AdBridgeParamKeys.HostWallSourceId]);
    }

    [Fact]
    public void An_aec_side_car_plans_its_walls_and_openings()
    {
        using var tam = new TempDir();
        string dwg = tam.File("nha.dwg");
        AecSideCar.FromDocument(_s.Doc).SaveBesideDwg(dwg);

        var ops = AdCommands.PlanBridgeImport(Path.ChangeExtension(dwg, ".aec.json"));

        // The side car yields only the wall and the door, without the column.
        Assert.Equal(["ADWALL", "ADDOOR"], ops.Select(o => o.Command));
        Assert.Equal(WallId, ops[1].Parameters[AdBridgeParamKeys.HostWallSourceId]);
    }

    [Fact]
    public void An_unsupported_or_missing_source_says_what_is_wrong()
    {
        using var tam = new TempDir();
        string dxf = tam.File("nha.dxf");
        // The file exists, so the failure comes from its kind rather than its absence, and the
        // message names the file in quotes.
        File.WriteAllText(dxf, "");
        var ex = Assert.Throws<NotSupportedException>(() => AdCommands.PlanBridgeImport(dxf));
        Assert.Contains("'nha.dxf'", ex.Message);

        string missing = tam.File("khong-co.zalletia.json");
        // For a missing file, the exception's FileName is the full path that was passed in.
        Assert.Equal(missing, Assert.Throws<FileNotFoundException>(() => AdCommands.PlanBridgeImport(missing)).FileName);
    }

    [Fact]
    public void A_door_whose_wall_is_not_in_the_source_stops_the_plan()
    {
        using var tam = new TempDir();
        string dwg = tam.File("nha.dwg");
        var door = _s.All<AecDoor>().Single();
        // A side car that holds only the door leaves its host wall id unresolved.
        new AecSideCar { Doors = { door } }.SaveBesideDwg(dwg);

        var ex = Assert.Throws<InvalidOperationException>(() => AdCommands.PlanBridgeImport(Path.ChangeExtension(dwg, ".aec.json")));
        Assert.Contains($"missing host wall {WallId}", ex.Message);
    }
}
