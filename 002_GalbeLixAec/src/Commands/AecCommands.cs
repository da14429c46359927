/*
 * Interactive drafting commands for architectural elements. Each class starts in Start, then takes
 * picked points, Enter or typed text, and returns Continue, Completed or Cancelled to drive its
 * session. The wall command chains segments: each new wall starts where the previous one ended and
 * is cleaned up against its surroundings. The door, window, opening and reverse commands each act
 * on the active wall closest to a single pick. The style-list command changes the current style
 * names in the shared StyleLibrary, and later wall, door and window creation reads those names.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Styles;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

public sealed class WallCommand : CadCommandBase
{
    /// <summary>
    /// Shared style library, read each time a wall is built, so a style change between segments
    /// applies to the next segment.
    /// </summary>
    private StyleLibrary _style;
    /// <summary>
    /// Null until the first pick; after that it holds the end of the last wall, so the next segment
    /// continues from there.
    /// </summary>
    private Vec2? _start;
    public WallCommand(StyleLibrary styles) { _style = styles; }
    public override string Name => "WALL";
    public override void Start(CommandContext ctx)
    {
        // Reset so that restarting the command never continues from the previous session's last
        // point.
        _start=null;
        // The WALL layer is created on demand and made current, so every new wall's LayerId picks
        // it up.
        var layer=ctx.Document.GetOrCreateLayer("WALL"); ctx.Document.CurrentLayerId=layer.Id;
        Prompt=$"WALL Style={_style.CurrentWallStyle} Thick={_style.Wall.ThicknessMm} — điểm đầu:";
        ctx.Msg("WALL");
    }
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // The first pick only records the start and begins the rubber band; no wall is created
        // yet.
        if(!_start.HasValue)
        {
            _start=point; RubberBandFrom=point;
            Prompt="Chỉ điểm tiếp theo:";
            return CommandResult.Continue;
        }
        // Example: picks at (0,0), (5000,0) and (5000,3000) create two walls, (0,0)-(5000,0) and
        // (5000,0)-(5000,3000), both using the current wall style's thickness.
        var wall=new AecWall
        {
            Start=_start.Value,
            End=point,
            Thickness=_style.Wall.ThicknessMm,
            StyleName=_style.CurrentWallStyle,
            // Chiều cao theo cao độ tầng đang hoạt động.
            HeightMm=Core.Document.LevelHeights.StoreyHeightMm(ctx.Document.ActiveLevel,ctx.Settings.Display.DefaultWallHeightMm),
            LayerId=ctx.Document.CurrentLayerId,
            LevelId=ctx.Document.ActiveLevelId
        };
        // The wall is added with undo before cleanup runs, so cleanup sees it as part of the
        // document.
        ctx.AddNewWithUndo(wall,"WALL");
        WallCleanup.CleanupAround(ctx.Document, wall);
        // The end point becomes the next start, which is what chains the walls.
        _start=point;
        RubberBandFrom=point;
        Prompt="Chỉ điểm tiếp (Enter kết thúc):";
        return CommandResult.Continue;
    }
    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter after at least one pick completes the command, even if only a start point exists;
        // Enter with no picks cancels it.
        if(_start.HasValue) return CommandResult.Completed;
        return CommandResult.Cancelled;
    }
}

public sealed class DoorCommand : CadCommandBase
{
    private StyleLibrary _style; public DoorCommand(StyleLibrary styles){_style=styles;}
    public override string Name=>"DOOR";
    public override void Start(CommandContext ctx){Prompt="Chỉ điểm trên tường để chèn cửa:";ctx.Msg("DOOR Style="+_style.CurrentDoorStyle);}
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Picks the active wall with the smallest distance from the point to its segment. There is
        // no distance limit, so a far-off pick still hosts the door. The result is null only when
        // no walls exist.
        var wall=ctx.Document.ActiveEntities.OfType<AecWall>().OrderBy(w=>CadLineDist(point,w)).FirstOrDefault();
        if(wall==null){ctx.Msg("Không tìm thấy tường.");return CommandResult.Cancelled;}
        // The door is placed by the wall parameter at the pick rather than by coordinates. Its
        // size, sill and swing come from the current door style values.
        var door=new AecDoor
        {
            HostWallId=wall.Id,
            Parameter=wall.ParameterAt(point),
            Width=_style.Door.WidthMm,
            HeightMm=_style.Door.HeightMm,
            SillMm=_style.Door.SillMm,
            SwingLeft=_style.Door.SwingLeft,
            StyleName=_style.CurrentDoorStyle,
            LayerId=ctx.Document.GetOrCreateLayer("DOOR").Id,
            LevelId=ctx.Document.ActiveLevelId
        };
        // Geometry is resolved against the host wall before the phase check and before insertion.
        door.ResolveGeometry(wall);
        // The check can report through ctx, but its outcome does not stop the door from being
        // added.
        OpeningPhaseCheck.Warn(ctx, door, wall, "DOOR");
        ctx.AddNewWithUndo(door,"DOOR");
        return CommandResult.Completed;
    }
    private static double CadLineDist(Vec2 p, AecWall w) => CadLine.PointToSegmentDistance(p,w.Start,w.End);
}

public sealed class WindowCommand : CadCommandBase
{
    private StyleLibrary _style; public WindowCommand(StyleLibrary styles){_style=styles;}
    public override string Name=>"WINDOW";
    public override void Start(CommandContext ctx){Prompt="Chỉ điểm trên tường để chèn cửa sổ:";ctx.Msg("WINDOW Style="+_style.CurrentWindowStyle);}
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Uses the same nearest-wall rule as DOOR, so a pick anywhere lands on some wall whenever
        // one exists.
        var wall=ctx.Document.ActiveEntities.OfType<AecWall>().OrderBy(w=>CadLine.PointToSegmentDistance(point,w.Start,w.End)).FirstOrDefault();
        if(wall==null){ctx.Msg("Không tìm thấy tường.");return CommandResult.Cancelled;}
        var win=new AecWindow
        {
            HostWallId=wall.Id,
            Parameter=wall.ParameterAt(point),
            Width=_style.Window.WidthMm,
            HeightMm=_style.Window.HeightMm,
            SillMm=_style.Window.SillMm,
            StyleName=_style.CurrentWindowStyle,
            LayerId=ctx.Document.GetOrCreateLayer("WINDOW").Id,
            LevelId=ctx.Document.ActiveLevelId
        };
        win.ResolveGeometry(wall);
        OpeningPhaseCheck.Warn(ctx, win, wall, "WINDOW");
        ctx.AddNewWithUndo(win,"WINDOW");
        return CommandResult.Completed;
    }
}

/// <summary>
/// Inserts an opening with a fixed width of 1000 and no style. Unlike DOOR and WINDOW, it runs no
/// phase check.
/// </summary>
public sealed class OpeningCommand : CadCommandBase
{
    public override string Name=>"OPENING";
    public override void Start(CommandContext ctx)
    {
        Prompt="Chỉ điểm trên tường:";
        ctx.Msg("OPENING");
    }
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        var wall=ctx.Document.ActiveEntities.OfType<AecWall>()
            .OrderBy(w=>CadLine.PointToSegmentDistance(point,w.Start,w.End))
            .FirstOrDefault();
        // With no walls present, it cancels without a message.
        if(wall==null) return CommandResult.Cancelled;
        var op=new AecOpening
        {
            HostWallId=wall.Id,
            Parameter=wall.ParameterAt(point),
            Width=1000,
            LayerId=ctx.Document.GetOrCreateLayer("OPENING").Id,
            LevelId=ctx.Document.ActiveLevelId
        };
        op.ResolveGeometry(wall);
        ctx.AddNewWithUndo(op,"OPENING");
        return CommandResult.Completed;
    }
}

public sealed class SpaceCommand : CadCommandBase
{
    /// <summary>
    /// Boundary vertices, stored in pick order.
    /// </summary>
    private readonly List<Vec2> _pts=new();
    public override string Name=>"SPACE";
    /// <summary>
    /// Cleared so that each run starts a new boundary.
    /// </summary>
    public override void Start(CommandContext ctx){_pts.Clear();Prompt="Chỉ điểm biên phòng:";ctx.Msg("SPACE");}
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        _pts.Add(point);
        RubberBandFrom=point;
        Prompt="Điểm tiếp (Enter kết thúc, cần ≥3):";
        return CommandResult.Continue;
    }
    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Fewer than three points cannot enclose an area, so the command cancels.
        if(_pts.Count<3) return CommandResult.Cancelled;
        // ToList copies the points, so clearing _pts on the next Start leaves this space's
        // boundary intact.
        var sp=new AecSpace{Boundary=_pts.ToList(),SpaceName="Phòng",LayerId=ctx.Document.GetOrCreateLayer("SPACE").Id,LevelId=ctx.Document.ActiveLevelId};
        ctx.AddNewWithUndo(sp,"SPACE");
        // Converts mm² to m². Example: a 4000 × 5000 rectangle gives 20,000,000 mm², shown as
        // 20.00 m².
        var area=sp.AreaMm2/1e6;
        ctx.Msg($"Space area ≈ {area:0.00} m²");
        return CommandResult.Completed;
    }
}

public sealed class ReverseWallCommand : CadCommandBase
{
    public override string Name=>"REVERSE";
    public override void Start(CommandContext ctx)
    {
        Prompt="Chọn tường để đảo hướng:";
        ctx.Msg("REVERSE");
    }
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        var wall=ctx.Document.ActiveEntities.OfType<AecWall>().OrderBy(w=>CadLine.PointToSegmentDistance(point,w.Start,w.End)).FirstOrDefault();
        if(wall==null) return CommandResult.Cancelled;
        // The flag is flipped on the entity in place, and the method then only redraws.
        wall.Reversed=!wall.Reversed;
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

public sealed class StyleListCommand : CadCommandBase
{
    private string _name; private StyleLibrary _styles;
    /// <summary>
    /// One class serves three lists. The name given at construction chooses which one by its
    /// prefix.
    /// </summary>
    public StyleListCommand(string name,StyleLibrary styles){_name=name;_styles=styles;}
    public override string Name=>_name;
    public override void Start(CommandContext ctx)
    {
        ctx.Msg(_name+":");
        // A name starting with WALL lists walls and one starting with DOOR lists doors; any other
        // name lists windows. A star marks the current style.
        if(_name.StartsWith("WALL"))
        {
            foreach(var w in _styles.Walls)
                ctx.Msg($"  {(w.Name==_styles.CurrentWallStyle?"*":" ")} {w.Name} t={w.ThicknessMm}");
            Prompt="Đặt Wall Style theo tên:";
        }
        else if(_name.StartsWith("DOOR"))
        {
            foreach(var d in _styles.Doors)
                ctx.Msg($"  {(d.Name==_styles.CurrentDoorStyle?"*":" ")} {d.Name} {d.WidthMm:0}×{d.HeightMm:0}");
            Prompt="Đặt Door Style theo tên:";
        }
        else
        {
            foreach(var w in _styles.Windows)
                ctx.Msg($"  {(w.Name==_styles.CurrentWindowStyle?"*":" ")} {w.Name} {w.WidthMm:0}×{w.HeightMm:0} bệ {w.SillMm:0}");
            Prompt="Đặt Window Style theo tên:";
        }
    }
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        text=text.Trim();
        // The trimmed text must match a style name exactly. An unknown name leaves the command
        // running so the user can try again.
        if(_name.StartsWith("WALL") && _styles.Walls.Any(w=>w.Name==text))_styles.CurrentWallStyle=text;
        else if(_name.StartsWith("DOOR") && _styles.Doors.Any(d=>d.Name==text))_styles.CurrentDoorStyle=text;
        else if(_name.StartsWith("WINDOW") && _styles.Windows.Any(w=>w.Name==text))_styles.CurrentWindowStyle=text;
        else {ctx.Msg("Không tìm thấy style.");return CommandResult.Continue;}
        ctx.Msg("Style hiện tại = "+text);
        return CommandResult.Completed;
    }
    /// <summary>
    /// Enter ends the command without changing any style.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
