/*
 * Builds a sample project document with two storeys of identical walls, measuring 8000 by 4000
 * with a 200 thick wall. It starts from the default document, seeds the catalogue blocks, and sets
 * every level to 3300 high. It then builds level 0 and level 1 in turn and places fixtures back on
 * level 0. Each new entity takes its LevelId from the document's active level, so the
 * SetActiveLevel calls decide which storey the entities land on.
 */
using GalbeLix.Aec.Catalog;
using GalbeLix.Aec.Commands;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Model;

/// <summary>Builds a two-storey showcase house model.</summary>
public static class SampleHouseBuilder
{
    /// <summary>
    /// Every wall uses this thickness, and both spans share the units of the coordinates.
    /// </summary>
    private const double Thickness = 200;
    private const double SpanX = 8000;
    private const double SpanY = 4000;

    /// <summary>
    /// Dimensions go on level 0 only, even when includeDimensions is true, while includeExtraWalls
    /// applies to both storeys.
    /// </summary>
    public static ProjectDocument CreateTwoStorey(bool includeDimensions = true, bool includeExtraWalls = false)
    {
        var doc = ProjectDocument.CreateDefault();
        doc.Name = "SampleHouse_TwoStorey";
        // With overwrite set to false, blocks already in the document are kept.
        ArchitectureContent.EnsureLoaded().SeedBlocks(doc, overwrite: false);

        foreach (var lvl in doc.Levels) lvl.HeightMm = 3300;

        Guid wallLayer = doc.GetOrCreateLayer("WALL").Id;
        Guid doorLayer = doc.GetOrCreateLayer("DOOR").Id;
        Guid windowLayer = doc.GetOrCreateLayer("WINDOW").Id;
        Guid dimLayer = doc.GetOrCreateLayer("DIM").Id;

        BuildFloor(doc, wallLayer, doorLayer, windowLayer, dimLayer, includeDimensions, includeExtraWalls, stairOnThisLevel: true);

        // This relies on the default document having at least two levels.
        var level2 = doc.Levels[1];
        // Switching here makes every entity from the second BuildFloor call take level 1's id.
        doc.SetActiveLevel(level2.Id);
        BuildFloor(doc, wallLayer, doorLayer, windowLayer, dimLayer, includeDimensions: false, includeExtraWalls: includeExtraWalls, stairOnThisLevel: false);

        // Level 0 is made active again so the fixtures land on the ground floor and the document
        // is returned with it active.
        doc.SetActiveLevel(doc.Levels[0].Id);
        PlaceFixtures(doc);
        return doc;
    }

    /// <summary>
    /// Each block is placed only if the document already holds it, and a missing block is skipped
    /// without error.
    /// </summary>
    private static void PlaceFixtures(ProjectDocument doc)
    {
        var sanitaryLayer = doc.GetOrCreateLayer("SANITARY");
        var furnLayer = doc.GetOrCreateLayer("FURN");
        if (doc.Blocks.ContainsKey("WC_600x800"))
        {
            doc.AddEntity(new CadBlockReference
            {
                BlockName = "WC_600x800",
                Insertion = new Vec2(1200, 3200),
                LayerId = sanitaryLayer.Id,
                LevelId = doc.ActiveLevelId,
            });
        }
        if (doc.Blocks.ContainsKey("Giuong_1600x2000"))
        {
            doc.AddEntity(new CadBlockReference
            {
                BlockName = "Giuong_1600x2000",
                Insertion = new Vec2(6000, 2000),
                LayerId = furnLayer.Id,
                LevelId = doc.ActiveLevelId,
            });
        }
    }

    private static void BuildFloor(
        ProjectDocument doc,
        Guid wallLayer,
        Guid doorLayer,
        Guid windowLayer,
        Guid dimLayer,
        bool includeDimensions,
        bool includeExtraWalls,
        bool stairOnThisLevel)
    {
        // The four outer walls run anticlockwise around the footprint (0,0), (8000,0),
        // (8000,4000), (0,4000).
        var southOuter = AddWall(doc, wallLayer, new Vec2(0, 0), new Vec2(SpanX, 0));
        var northOuter = AddWall(doc, wallLayer, new Vec2(SpanX, SpanY), new Vec2(0, SpanY));
        var westOuter = AddWall(doc, wallLayer, new Vec2(0, SpanY), new Vec2(0, 0));
        var eastOuter = AddWall(doc, wallLayer, new Vec2(SpanX, 0), new Vec2(SpanX, SpanY));
        // This wall sits at x = SpanY = 4000, which is half of SpanX, so it splits the footprint
        // into two 4000 by 4000 halves.
        var middle = AddWall(doc, wallLayer, new Vec2(SpanY, 0), new Vec2(SpanY, SpanY));
        // This list collects every wall of the floor so that the cleanup loop can visit each one.
        var rooms = new List<AecWall> { southOuter, northOuter, westOuter, eastOuter, middle };

        if (includeExtraWalls)
        {
            // The extra walls run along y = 2000, one in each half, so each half is split into two
            // rooms.
            var r2 = AddWall(doc, wallLayer, new Vec2(0, 2000), new Vec2(SpanY, 2000));
            rooms.Add(r2);
            var r3 = AddWall(doc, wallLayer, new Vec2(SpanY, 2000), new Vec2(SpanX, 2000));
            rooms.Add(r3);
            doc.AddEntity(new AecColumn
            {
                Center = new Vec2(1000, 1000),
                Width = 300,
                Depth = 300,
                LayerId = wallLayer,
                LevelId = doc.ActiveLevelId,
            });
        }

        // The door and window tags end in T1 on the stair floor and T2 otherwise, which keeps them
        // apart between the storeys.
        doc.AddEntity(new AecDoor
        {
            HostWallId = southOuter.Id,
            Parameter = 0.22,
            Width = 900,
            StyleName = "Single-Flush",
            SwingLeft = true,
            Tag = stairOnThisLevel ? "D-T1" : "D-T2",
            LayerId = doorLayer,
            LevelId = doc.ActiveLevelId,
        });

        doc.AddEntity(new AecWindow
        {
            HostWallId = eastOuter.Id,
            Parameter = 0.5,
            Width = 1500,
            StyleName = "Fixed",
            Tag = stairOnThisLevel ? "W-T1" : "W-T2",
            LayerId = windowLayer,
            LevelId = doc.ActiveLevelId,
        });

        if (stairOnThisLevel)
        {
            // The run is an L shape with a 2000 long leg from (800,800) to (2800,800) and then a
            // 1400 long leg up to (2800,2200).
            doc.AddEntity(new AecStair
            {
                Run = new List<Vec2> { new(800, 800), new(2800, 800), new(2800, 2200) },
                RiserCount = 14,
                Width = 1000,
                LayerId = wallLayer,
                LevelId = doc.ActiveLevelId,
            });
        }

        if (includeDimensions)
        {
            doc.AddEntity(new CadDimension
            {
                Start = southOuter.Start,
                End = southOuter.End,
                DimLinePoint = new Vec2(SpanY, -600),
                Aligned = true,
                HostWallId = southOuter.Id,
                LayerId = dimLayer,
                LevelId = doc.ActiveLevelId,
            });
            doc.AddEntity(new CadDimension
            {
                Start = westOuter.Start,
                End = westOuter.End,
                DimLinePoint = new Vec2(-600, 2000),
                Aligned = true,
                HostWallId = westOuter.Id,
                LayerId = dimLayer,
                LevelId = doc.ActiveLevelId,
            });
        }

        // Cleanup runs only after all walls exist, so each wall's joins can see the walls it
        // meets.
        foreach (var w in rooms)
        {
            WallCleanup.CleanupAround(doc, w);
        }
    }

    private static AecWall AddWall(ProjectDocument doc, Guid layerId, Vec2 start, Vec2 end)
        => AddWallEntity(doc, layerId, start, end);

    /// <summary>
    /// New walls always get the "Standard" style and the document's current active level.
    /// </summary>
    internal static AecWall AddWallEntity(ProjectDocument doc, Guid layerId, Vec2 start, Vec2 end)
    {
        var wall = new AecWall
        {
            Start = start,
            End = end,
            Thickness = Thickness,
            StyleName = "Standard",
            LayerId = layerId,
            LevelId = doc.ActiveLevelId,
        };
        doc.AddEntity(wall);
        return wall;
    }
}
