using System;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Document
{
    /// <summary>
    /// Hệ tọa độ người dùng 2D: biến đổi local ↔ world bằng phép xoay <see cref="AngleDeg"/> độ
    /// (dương = ngược chiều kim đồng hồ) quanh gốc rồi tịnh tiến tới <see cref="Origin"/>.
    /// <c>ToWorld(local) = Origin + R(Angle)·local</c>; <c>ToLocal</c> là phép ngược.
    /// </summary>
    /// <code>
    /// – <see cref="Origin"/>: gốc hệ local trong world.
    /// – <see cref="AngleDeg"/>: góc xoay (độ; dương = ngược chiều kim đồng hồ; 0 = không xoay).
    /// – <see cref="World"/>: <c>Origin = (0,0)</c>, <c>Angle = 0</c> (local ≡ world).
    /// – <see cref="IsWorld"/>: <c>Origin</c> tại gốc world VÀ <c>|AngleDeg| ≈ 0</c>.
    /// – <see cref="ToWorld(Vec2)"/>: điểm local → world.
    /// – <see cref="ToLocal(Vec2)"/>: điểm world → local.
    /// </code>
    public readonly record struct Ucs2D(Vec2 Origin, double AngleDeg)
    {
        /// <summary>UCS trùng world.</summary>
        public static Ucs2D World => new Ucs2D(Vec2.Zero, 0);

        /// <summary>UCS trùng world (không tịnh tiến, không xoay).</summary>
        public bool IsWorld => Origin.Equals(Vec2.Zero) && Math.Abs(AngleDeg) < 1e-9;

        /// <summary>local → world: xoay <see cref="AngleDeg"/> rồi tịnh tiến tới <see cref="Origin"/>.</summary>
        public Vec2 ToWorld(Vec2 local)
        {
            // Degrees to radians; 90° becomes π/2.
            var t = AngleDeg * Math.PI / 180;
            double cosA = Math.Cos(t), sinA = Math.Sin(t);
            // Rotate counter-clockwise, then translate. Example: Origin (10,0), 90°, local (1,0)
            // gives (10,1).
            return new Vec2(Origin.X + local.X * cosA - local.Y * sinA,
                            Origin.Y + local.X * sinA + local.Y * cosA);
        }

        /// <summary>world → local: tịnh lui về Origin rồi xoay ngược <see cref="AngleDeg"/>.</summary>
        public Vec2 ToLocal(Vec2 world)
        {
            // Undoes ToWorld in reverse order: translate back first, then rotate.
            Vec2 d = world - Origin;
            // Negating the angle inverts the rotation: world (10,1) gives d (0,1), then local
            // (1,0). Round trips agree only up to floating-point rounding.
            var t = -AngleDeg * Math.PI / 180;
            double cosA = Math.Cos(t), sinA = Math.Sin(t);
            return new Vec2(d.X * cosA - d.Y * sinA, d.X * sinA + d.Y * cosA);
        }
    }
}
