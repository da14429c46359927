/*
 * Turns pairs of picked points into camera yaw and pitch changes while OrbitActive is set in
 * settings. _anchor holds the first pick of a pair. The second pick passes the X and Y differences
 * to ApplyOrbitDelta and clears the anchor, so pairs do not chain. Enter and Esc both clear the
 * flag through ExitOrbit.
 */
using GalbeLix.Core.Geometry;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// 3D orbit: each pair of picked points adds a yaw/pitch delta to the camera.
/// </summary>
public sealed class Orbit3dCommand : CadCommandBase
{
    /// <summary>
    /// Null means the next pick starts a new pair; a value means the next pick completes the pair.
    /// </summary>
    private Vec2? _anchor;

    public override string Name => "3DORBIT";

    public override void Start(CommandContext ctx)
    {
        _anchor = null;
        ctx.Settings.OrbitActive = true;
        Prompt = "3DORBIT — chỉ 2 điểm (delta) hoặc Esc/Enter thoát:";
        ctx.Msg(EnterMessage);
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Restores the flag if it was cleared while this command is still taking points.
        if (!ctx.Settings.OrbitActive)
        {
            ctx.Settings.OrbitActive = true;
        }

        if (_anchor == null)
        {
            _anchor = point;
            RubberBandFrom = point;
            Prompt = "3DORBIT — chỉ điểm thứ hai (delta quỹ đạo):";
            return CommandResult.Continue;
        }

        ApplyOrbitDelta(ctx, _anchor.Value, point);
        _anchor = null;
        RubberBandFrom = null;
        Prompt = "3DORBIT — chỉ 2 điểm (delta) hoặc Esc/Enter thoát:";
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ExitOrbit(ctx);
        return CommandResult.Completed;
    }

    public override void OnCancel(CommandContext ctx)
    {
        ExitOrbit(ctx);
        base.OnCancel(ctx);
    }

    public static string EnterMessage => "3DORBIT: chế độ quỹ đạo (MVP — Esc để thoát)";

    public static string ExitMessage => "3DORBIT: đã thoát";

    public static void ExitOrbit(CommandContext ctx)
    {
        ctx.Settings.OrbitActive = false;
        ctx.Msg(ExitMessage);
    }

    public static void ApplyOrbitDelta(CommandContext ctx, Vec2 from, Vec2 to)
    {
        double dx = to.X - from.X;
        double dy = to.Y - from.Y;
        // Point differences are added directly as angles. For example, (10,5) then (40,-15) gives
        // dx=30 and dy=-20, so yaw grows by 30 and pitch drops by 20.
        ctx.Settings.OrbitYaw += dx;
        ctx.Settings.OrbitPitch += dy;
        ctx.Camera.OrbitYawDeg = ctx.Settings.OrbitYaw;
        // Only the camera pitch is clamped; the stored pitch keeps accumulating. From 70, a dy of
        // 20 stores 90, sets the camera to 80, and the message shows pitch=90.
        ctx.Camera.OrbitPitchDeg = Math.Clamp(ctx.Settings.OrbitPitch, -80d, 80d);
        ctx.Msg(FormatOrbitAngles(ctx.Settings.OrbitYaw, ctx.Settings.OrbitPitch));
        ctx.Redraw();
    }

    public static string FormatOrbitAngles(double yaw, double pitch)
    {
        // "0.###" keeps up to three decimals with no trailing zeros, so 12.34567 prints as
        // "12.346" and 30 prints as "30".
        string y = yaw.ToString("0.###", CultureInfo.InvariantCulture);
        string p = pitch.ToString("0.###", CultureInfo.InvariantCulture);
        return "3DORBIT: yaw=" + y + " pitch=" + p;
    }
}
