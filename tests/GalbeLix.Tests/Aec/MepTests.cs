/*
 * Scripted tests of the MEP commands. Each AecPhien.Run call feeds a command name followed by its
 * answers, given as option letters, values or P points, with "" ending a point sequence. The test
 * then checks the resulting AEC objects through All<T>, the document, or the message log.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Entities;
using static GalbeLix.Tests.Aec.AecPhien;

namespace GalbeLix.Tests.Aec;

/// <summary>
/// Tests in the same xUnit collection do not run in parallel with each other.
/// </summary>
[Collection("Aec")]
public class MepTests
{
    [Fact]
    public void Ducts_and_fittings()
    {
        // Checks a duct from (0,0) to (5000,0), whose plan length must be 5000 to 3 decimals, and
        // one fitting placed at its end.
        var s = new AecPhien().Run("DUCT", P(0, 0), P(5000, 0), "").Run("DUCTFIT", P(5000, 0));
        Assert.Equal(5000, Assert.Single(s.All<AecDuctRun>()).PlanLengthMm, 3);
        Assert.Single(s.All<AecDuctFitting>());
    }

    [Fact]
    public void Duct_check_flags_the_indoor_unit_without_a_run_not_the_condenser()
    {
        // The second unit is placed with option "N". The check expects the log to flag FCU-1 and
        // not ODU-1, even though neither unit has a duct run.
        var s = new AecPhien().Run("ACUNIT", P(0, 0)).Run("ACUNIT", "N", P(5000, 0)).Run("DUCTCHECK");
        Assert.Contains("  · Dàn FCU-1 chưa có tuyến gió nào.", s.Log);
        Assert.DoesNotContain("  · Dàn ODU-1 chưa có tuyến gió nào.", s.Log);
    }

    [Fact]
    public void Plumbing_fixtures_and_pipes()
    {
        // Option "X" must produce a water closet fixture.
        var s = new AecPhien().Run("PLUMBFIX", "X", P(500, 500), "").Run("PLUMBPIPE", P(0, 0), P(3000, 0), "");
        Assert.Equal(PlumbingFixtureKind.WaterCloset, Assert.Single(s.All<AecPlumbingFixture>()).Kind);
        Assert.Single(s.All<AecPipeRun>());
    }

    [Fact]
    public void Plumb_assign_to_the_one_selected_run_ends_the_command()
    {
        var s = new AecPhien().Run("PLUMBFIX", "X", P(500, 500), "").Run("PLUMBPIPE", P(0, 0), P(3000, 0), "")
            .Run("SELECTALL").Run("PLUMBASSIGN");
        Assert.Contains(s.Log, m => m.StartsWith("PLUMBASSIGN: đấu"));
        // After assigning the single selected run, no command is left waiting for input.
        Assert.Null(s.Engine.Active);
    }

    /// <summary>Một mạch, hai ổ cắm gán vào mạch, một tuyến dây của mạch và một tuyến máng cáp.</summary>
    private static (AecPhien, AecElectricalCircuit) Dien()
    {
        // The circuit is created first, so the devices and the wire can refer to it by the
        // circuit's generated name.
        var s = new AecPhien().Run("ELECCIRCUIT", P(0, 0));
        var mach = Assert.Single(s.All<AecElectricalCircuit>());
        s.Run("ELECDEV", "G", mach.Name, P(1000, 0), P(2000, 0), "")
         .Run("ELECWIRE", "M", mach.Name, P(0, 0), P(2000, 0), "")
         .Run("CABLETRAY", P(0, 1000), P(5000, 1000), "");
        return (s, mach);
    }

    [Fact]
    public void Electrical_devices_circuits_wires_and_cable_trays()
    {
        var (s, mach) = Dien();
        Assert.All(s.All<AecElectricalDevice>(), d => Assert.Equal(mach.Id, d.CircuitId));
        Assert.Equal(2, s.All<AecElectricalDevice>().Count);
        Assert.Equal(mach.Id, Assert.Single(s.All<AecWireRun>()).CircuitId);
        Assert.Single(s.All<AecCableTray>());
    }

    [Fact]
    public void Panel_schedule_csv_and_single_line_diagram()
    {
        var (s, mach) = Dien();
        s.Run("PANELSCHEDULE", P(10000, 0));
        Assert.Single(s.All<CadTable>());
        // A unique temporary CSV name, deleted in finally whether or not the assertion passes.
        var csv = Path.Combine(Path.GetTempPath(), "zt-panel-" + Guid.NewGuid().ToString("N") + ".csv");
        try
        {
            s.Run("PANELOUT", csv);
            Assert.Contains(mach.Name, File.ReadAllText(csv));
        }
        finally { File.Delete(csv); }
        // The entity count is taken before the diagram, so the check only needs some new entities,
        // not a fixed number.
        int truoc = s.Doc.ActiveEntities.Count();
        s.Run("PANELDIAGRAM", "", P(20000, 0));
        Assert.True(s.Doc.ActiveEntities.Count() > truoc);
    }

    [Fact]
    public void Clash_check_and_hop_over_mode()
    {
        // Both pipes are given the value 2800 for options B and E, and they cross in plan at
        // (2000,0), so the clash check must report an overlap.
        var s = new AecPhien()
            .Run("PLUMBPIPE", "B", "2800", "E", "2800", P(0, 0), P(4000, 0), "")
            .Run("PLUMBPIPE", "B", "2800", "E", "2800", P(2000, -2000), P(2000, 2000), "");
        s.Run("MEPCLASH");
        Assert.Contains(s.Log, m => m.Contains("CHỒNG LẤN"));
        s.Run("NHAYVUOT", "2");
        Assert.Equal(2, (int)s.Doc.NhayVuot);
    }

    [Fact]
    public void Clash_check_finds_a_wide_duct_drawn_after_a_thin_pipe()
    {
        // Mép ống gió rộng 1000 chạm ống nước, dù tim ống gió cách tim ống nước 500 mm.
        var s = new AecPhien()
            .Run("PLUMBPIPE", "B", "2800", "E", "2800", P(0, 1600), P(4000, 1600), "")
            .Run("DUCT", "W", "1000", "Z", "2700", P(0, 2100), P(4000, 2100), "");
        // The duct centre is 500 from the pipe centre, so only the duct's 1000 width makes the two
        // touch.
        s.Run("MEPCLASH");
        Assert.Contains(s.Log, m => m.Contains("CHỒNG LẤN"));
    }

    [Fact]
    public void Symbol_conversion_and_legend()
    {
        var s = new AecPhien();
        var cat = GalbeLix.Aec.Catalog.ArchitectureContent.Current;
        // Picks the first catalog block that the classifier recognises as an outlet. SeedBlocks
        // puts the definitions into the document before the insert refers to one by name.
        var khoi = cat.Blocks.First(b => GalbeLix.Aec.Catalog.CauNoiKyHieuCoDien.NhanDien(cat, b.Name).LoaiDien == ElectricalDeviceKind.Outlet);
        cat.SeedBlocks(s.Doc, overwrite: false);
        var chen = new CadBlockReference { BlockName = khoi.Name, Insertion = P(1000, 1000), LayerId = s.Doc.CurrentLayerId };
        s.Doc.AddEntity(chen);
        chen.IsSelected = true;
        s.Run("MEPCONVERT");
        Assert.Equal(ElectricalDeviceKind.Outlet, Assert.Single(s.All<AecElectricalDevice>()).Kind);

        int truoc = s.Doc.ActiveEntities.Count();
        s.Run("MEPLEGEND", "", P(8000, 8000));
        Assert.True(s.Doc.ActiveEntities.Count() > truoc);
    }

    [Fact]
    public void Symbol_conversion_takes_sanitary_fixtures_and_skips_non_mep_blocks()
    {
        var s = new AecPhien();
        GalbeLix.Aec.Catalog.ArchitectureContent.Current.SeedBlocks(s.Doc, overwrite: false);
        // Three inserts at the same point: a sanitary fixture, an outlet, and a block expected to
        // be skipped and named in the log.
        foreach (var ten in new[] { "WC_600x800", "OCam_100x100", "Giuong_900x2000" })
            s.Doc.AddEntity(new CadBlockReference { BlockName = ten, Insertion = P(1000, 1000), LayerId = s.Doc.CurrentLayerId });
        s.Run("SELECTALL").Run("MEPCONVERT");
        Assert.Equal(PlumbingFixtureKind.WaterCloset, Assert.Single(s.All<AecPlumbingFixture>()).Kind);
        Assert.Equal(ElectricalDeviceKind.Outlet, Assert.Single(s.All<AecElectricalDevice>()).Kind);
        Assert.Contains(s.Log, m => m.StartsWith("Bỏ qua 1 bản chèn không thuộc nhóm") && m.Contains("Giuong_900x2000"));
    }
}
