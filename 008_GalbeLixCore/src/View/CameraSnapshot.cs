using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.View;

/// <summary>Một snapshot toàn bộ state camera tại một thời điểm — value object immutable.</summary>
public readonly record struct CameraSnapshot(double Tx, double Ty, double Scale, double Yaw, double Pitch)
{
    /// <summary>
    /// Orbit is captured as well, so a restore also brings back yaw and pitch.
    /// </summary>
    public static CameraSnapshot From(Camera2D cam) =>
        new(cam.Target.X, cam.Target.Y, cam.Scale, cam.OrbitYawDeg, cam.OrbitPitchDeg);

    /// <summary>
    /// Scale is written without the camera's MinScale/MaxScale clamp. Equality uses a flat 1e-6
    /// tolerance for degrees, scale and coordinates alike.
    /// </summary>
    public void Apply(Camera2D cam)
    {
        cam.Target = new Vec2(Tx, Ty);
        cam.Scale = Scale;
        cam.OrbitYawDeg = Yaw;
        cam.OrbitPitchDeg = Pitch;
    }

    /// <summary>So sánh approximate — dùng tolerance để tránh false positives do floating point.</summary>
    public bool NearlyEquals(CameraSnapshot other) =>
        Math.Abs(Tx - other.Tx) < 1e-6
        && Math.Abs(Ty - other.Ty) < 1e-6
        && Math.Abs(Scale - other.Scale) < 1e-6
        && Math.Abs(Yaw - other.Yaw) < 1e-6
        && Math.Abs(Pitch - other.Pitch) < 1e-6;
}
