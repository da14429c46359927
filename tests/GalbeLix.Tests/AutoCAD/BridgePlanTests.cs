using GalbeLix.Aec.Commands;
using GalbeLix.Aec.Entities;
using GalbeLix.AutoCAD;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;
using GalbeLix.Core.View;
using GalbeLix.IO;
using GalbeLix.IO.Dwg;

namespace GalbeLix.Tests.AutoCAD;

[Collection("Aec")]
public class BridgePlanTests
{
    private readonly CommandEngine _engine = new();
    private readonly List<string> _log = new();
    private readonly CommandContext _ctx;

    /// <summary>Đăng ký như MainWindow: lõi, Aec, rồi BRIDGEPLAN/ADBRIDGE; một tường có cửa đi và một cột.</summary>
    public BridgePlanTests()
    {
        CommandBootstrap.RegisterCore(_engine);
        AecCommandBootstrap.Register(_engine);
        AecExtendedBootstrap.Register(_engine);
        WallLayerBootstrap.Register(_engine, null);
        _engine.RegisterMany(new[] { "BRIDGEPLAN", "ADBRIDGE" }, () => new BridgePlanCommand());
        _ctx = new CommandContext
        {
            Document = ProjectDocument.CreateDefault(), Settings = new DraftingSettings(), Snap = new SnapEngine(),
            Undo = new UndoStack(), Camera = new Camera2D(), WriteMessage = _log.Add, Commands = _engine,
        };
        Run("WALL", new Vec2(0, 0), new Vec2(5000, 0), "");
        Run("DOOR", new Vec2(1000, 50));
        Run("COLUMN", new Vec2(0, 3000));
    }

    private void Run(string lenh, params object[] traLoi)
    {
        Assert.True(_engine.TryStart(lenh, _ctx), lenh);
        foreach (var x in traLoi)
        {
            if (x is Vec2 p) _engine.SubmitPoint(p, _ctx);
            else if (x is "") _engine.SubmitEnter(_ctx);
        }
    }

    private Guid WallId => _ctx.Document.ActiveEntities.OfType<AecWall>().Single().Id;

    private static string Temp(string name) => Path.Combine(Directory.CreateTempSubdirectory("glx").FullName, name);

    [Fact]
    public void Bridgeplan_prints_the_count_and_walls_before_the_doors_they_host()
    {
        _log.Clear();
        Run("BRIDGEPLAN");

        Assert.StartsWith("BRIDGEPLAN: 3 intent(s)", _log[0]);
        Assert.Equal($"  [1] ADWALL src={WallId}", _log[1]);
        Assert.StartsWith("  [2] ADCOLUMN", _log[2]);
        Assert.StartsWith("  [3] ADDOOR", _log[3]);
        Assert.Null(_engine.Active);
    }

    [Fact]
    public void A_saved_project_plans_the_door_on_its_wall()
    {
        string path = Temp("nha.zalletia.json");
        new ProjectJsonStore().Save(_ctx.Document, AecCommandBootstrap.Styles, path);

        var ops = AdCommandContracts.PlanBridgeImport(path);

        Assert.Equal(["ADWALL", "ADCOLUMN", "ADDOOR"], ops.Select(o => o.Command));
        Assert.Equal(WallId, ops[2].Parameters[AdBridgeParamKeys.HostWallSourceId]);
    }

    [Fact]
    public void An_aec_side_car_plans_its_walls_and_openings()
    {
        string dwg = Temp("nha.dwg");
        AecSideCar.FromDocument(_ctx.Document).SaveBesideDwg(dwg);

        var ops = AdCommands.PlanBridgeImport(Path.ChangeExtension(dwg, ".aec.json"));

        Assert.Equal(["ADWALL", "ADDOOR"], ops.Select(o => o.Command));
        Assert.Equal(WallId, ops[1].Parameters[AdBridgeParamKeys.HostWallSourceId]);
    }

    [Fact]
    public void An_unsupported_or_missing_source_says_what_is_wrong()
    {
        string dxf = Temp("nha.dxf");
        File.WriteAllText(dxf, "");
        var ex = Assert.Throws<NotSupportedException>(() => AdCommands.PlanBridgeImport(dxf));
        Assert.Contains("'nha.dxf'", ex.Message);

        string missing = Temp("khong-co.zalletia.json");
        Assert.Equal(missing, Assert.Throws<FileNotFoundException>(() => AdCommands.PlanBridgeImport(missing)).FileName);
    }

    [Fact]
    public void A_door_whose_wall_is_not_in_the_source_stops_the_plan()
    {
        string dwg = Temp("nha.dwg");
        var door = _ctx.Document.ActiveEntities.OfType<AecDoor>().Single();
        new AecSideCar { Doors = { door } }.SaveBesideDwg(dwg);

        var ex = Assert.Throws<InvalidOperationException>(() => AdCommands.PlanBridgeImport(Path.ChangeExtension(dwg, ".aec.json")));
        Assert.Contains($"missing host wall {WallId}", ex.Message);
    }
}
