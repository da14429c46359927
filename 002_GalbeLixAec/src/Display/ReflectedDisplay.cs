using GalbeLix.Aec.Entities;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Entities;

namespace GalbeLix.Aec.Display;

/// <summary>Reflected Ceiling Plan display: nhìn từ trên (ngược chiều nhìn mặt bằng) —
/// cửa = đoạn lủng trong dạ tường, cung lăn FLIP sang phía đối.</summary>
public static class ReflectedDisplay
{
    public static IEnumerable<(Vec2 A, Vec2 B)> DoorSegments(AecDoor door, AecWall wall)
    {
        // Geometry is resolved against this wall before the centre is read from it.
        door.ResolveGeometry(wall);
        // The opening spans Width centred on the door, so a 900 mm door reaches 450 mm each side.
        var half = wall.Direction * (door.Width / 2);
        var a = door.GetCenterOnWall(wall) - half;
        var b = door.GetCenterOnWall(wall) + half;
        yield return (a, b);
    }

    /// <summary>Đoạn cánh cửa — lật phía so với plan (chọn pháp tuyến phía đối).</summary>
    public static IEnumerable<(Vec2 A, Vec2 B)> DoorSwingSegments(AecDoor door, AecWall wall)
    {
        door.ResolveGeometry(wall);
        var start = door.GetCenterOnWall(wall) - wall.Direction * (door.Width / 2);
        var outward = door.SwingLeft ? -wall.Normal : wall.Normal; // FLIP: đối với plan
        // Bản lề tại start, cánh dài bằng bề rộng cửa theo outward.
        yield return (start, start + outward * door.Width);
    }

    /// <summary>Header (lintel) của cửa trên nhìn trần: đoạn song song tường, dịch ra ngoài mặt tường
    /// một khoảng headerOffsetMm; chỉ vẽ khi bật ReflectedShowHeaders.</summary>
    public static IEnumerable<(Vec2 A, Vec2 B)> HeaderSegments(AecDoor door, AecWall wall,
        DisplaySettings display, double headerOffsetMm = 120)
    {
        // Nothing is drawn when headers are switched off.
        if (!display.ReflectedShowHeaders) yield break;
        door.ResolveGeometry(wall);
        var center = door.GetCenterOnWall(wall);
        double half = door.Width / 2;
        // The offset from the door centre is half the wall thickness plus headerOffsetMm. For
        // example, a 200 mm wall with the default 120 gives 220 mm.
        var dir = wall.Normal * (wall.Thickness / 2 + headerOffsetMm);   // dịch SANG MẶT DẠ
        var a = center - wall.Direction * half + dir;
        var b = center + wall.Direction * half + dir;
        yield return (a, b);
    }

    /// <summary>Hiện swing? Không ở RCP, và chỉ khi mặt bằng bật ShowDoorSwing.</summary>
    public static bool ShouldShowDoorSwing(DisplayRep rep, DisplaySettings display)
        => rep != DisplayRep.ReflectedCeiling && display.Plan.ShowDoorSwing;

    /// <summary>Khi hiện swing RCP, có FLIP normal sang phía đối?</summary>
    public static bool UseFlippedSwing(DisplayRep rep) => rep == DisplayRep.ReflectedCeiling;
}
