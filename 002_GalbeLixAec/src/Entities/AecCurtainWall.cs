/*
 * Models a straight glass curtain wall in plan as the segment Start→End with a thickness, mullion
 * spacing and optional transom spacing. Its vertical extent is not stored in absolute terms:
 * callers pass the level elevation and storey height, and every height-based result (bottom, top,
 * glass area, mullion length, transom offsets and count) goes through EffectiveHeightMm. Plan
 * geometry (face lines, mullion ticks, bounds, hit test, snap points) is derived from the two
 * endpoints and Thickness. Cloning and ApplyGeometryFrom copy all seven geometry properties, while
 * Transform maps only the endpoints.
 */
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using System.Text.Json.Serialization;

namespace GalbeLix.Aec.Entities
{
    /// <summary>
    /// 幕墙：沿单一直线、竖向定高的玻璃幕墙，带竖梃与可选横梃。
    /// v3 P1 起支持按楼层高度竖向变化：<see cref="HeightMm"/> 为 0 表示按楼层跟随
    /// （`楼层高 − 离地高 SillOffsetMm`）；否则为固定窗高。
    /// </summary>
    public sealed class AecCurtainWall : Entity
    {
        /// <summary>
        /// One end of the wall axis; Transform remaps it, but thickness and spacings stay in
        /// millimetres, so a scaling map does not resize them.
        /// </summary>
        public Vec2 Start { get; set; }

        public Vec2 End { get; set; }

        /// <summary>
        /// Spacing in mm along the axis; values below 1 turn off mullions in both MullionCount and
        /// GetMullionLines.
        /// </summary>
        public double MullionSpacing { get; set; } = 1200;

        public double Thickness { get; set; } = 100;

        /// <summary>窗高；0 = 跟随楼层（`楼层高 − SillOffsetMm`）。</summary>
        public double HeightMm { get; set; }

        /// <summary>离地高（窗底相对楼层标高 = <see cref="Entity.LevelId"/> 所属标高）。</summary>
        public double SillOffsetMm { get; set; }

        /// <summary>横梃间距；0 = 不画横梃（向后兼容：已存的 v3 数据只有这两个属性，缺 JSON 属性时
        /// 由 C# 默认初始化补 0，等价于"无横梃"）。</summary>
        public double TransomSpacing { get; set; }

        /// <summary>单位方向向量（退化为零长度时返回 +X）。</summary>
        public Vec2 Direction
        {
            get
            {
                Vec2 d = End - Start;
                // For a zero-length wall the +X fallback keeps Perp() able to give a non-zero
                // normal for the face and mullion lines.
                return d.Length > 1e-9 ? d * (1.0 / d.Length) : new Vec2(1, 0);
            }
        }

        public double Length => Vec2.Distance(Start, End);

        /// <summary>有效窗高（mm，调用方传入楼层层高）：<see cref="HeightMm"/> 为 0 时 =
        /// max(0, storeyHeightMm − SillOffsetMm)；否则 = <see cref="HeightMm"/>。</summary>
        public double EffectiveHeightMm(double storeyHeightMm)
        {
            // The test is > 0, so a negative HeightMm also follows the storey. Example: HeightMm
            // 0, storey 3600, sill 900 gives 2700; a sill of 4000 gives 0 rather than a negative
            // height.
            return HeightMm > 0 ? HeightMm : System.Math.Max(0.0, storeyHeightMm - SillOffsetMm);
        }

        /// <summary>窗底绝对高程 = <paramref name="levelElevationMm"/>（所属标高绝对高程）+ <see cref="SillOffsetMm"/>。</summary>
        public double BottomElevationMm(double levelElevationMm)
        {
            return levelElevationMm + SillOffsetMm;
        }

        /// <summary>窗顶绝对高程 = <see cref="BottomElevationMm"/> + <see cref="EffectiveHeightMm"/>。</summary>
        public double TopElevationMm(double levelElevationMm, double storeyHeightMm)
        {
            return BottomElevationMm(levelElevationMm) + EffectiveHeightMm(storeyHeightMm);
        }

        /// <summary>玻璃投影面积 = <see cref="Length"/> ×
        /// <see cref="EffectiveHeightMm"/>。</summary>
        public double GlassAreaMm2(double storeyHeightMm)
        {
            return Length * System.Math.Max(0.0, EffectiveHeightMm(storeyHeightMm));
        }

        /// <summary>竖梃根数 = (int)(Length / MullionSpacing) + 1（沿线方向按 MullionSpacing 间距，
        /// 含两端），与 <see cref="GetMullionLines"/> 输出的竖梃条数一致。
        /// <see cref="MullionSpacing"/> &lt; 1 或线长 ≈ 0 时返回 0。</summary>
        [JsonIgnore]
        public int MullionCount
        {
            get
            {
                if (Length < 1e-6 || MullionSpacing < 1) return 0;
                // Example: Length 5000, spacing 1200 gives 4 + 1 = 5, matching the ticks
                // GetMullionLines places at 0, 1200, 2400, 3600 and 4800.
                return (int)(Length / MullionSpacing) + 1;
            }
        }

        /// <summary>竖梃总长（mm）= <see cref="MullionCount"/> ×
        /// max(0, EffectiveHeightMm)（每根竖梃长 = 墙高）。</summary>
        public double MullionLengthMm(double storeyHeightMm)
        {
            // Each mullion is counted at the full effective height.
            return MullionCount * System.Math.Max(0.0, EffectiveHeightMm(storeyHeightMm));
        }

        /// <summary>横梃根数 = <see cref="GetTransomOffsets"/> 的元素数。<see cref="TransomSpacing"/> &lt; 1
        /// 或有效窗高 ≤ <see cref="TransomSpacing"/> 时返回 0。</summary>
        public int TransomCount(double storeyHeightMm)
        {
            // Re-runs the transom iterator on every call, so the count always reflects the current
            // spacing and height.
            return GetTransomOffsets(storeyHeightMm).Count();
        }

        /// <summary>控制点包围盒（世界 mm，包含玻璃板厚度的外缘）：
        /// min(Start,End) 各减 half、max(Start,End) 各加 half，half = Math.Max(Thickness, 1e-6)/2。
        /// 返回 `(Min, Max)`；零长度线时不抛。</summary>
        public (Vec2 Min, Vec2 Max) PlanBounds()
        {
            // The 1e-6 floor gives a box of non-zero width even when Thickness is zero or
            // negative.
            double half = System.Math.Max(Thickness, 1e-6) / 2.0;
            return (
                new Vec2(System.Math.Min(Start.X, End.X) - half, System.Math.Min(Start.Y, End.Y) - half),
                new Vec2(System.Math.Max(Start.X, End.X) + half, System.Math.Max(Start.Y, End.Y) + half));
        }

        /// <summary>横梃高度列表（相对楼层标高，= SillOffsetMm + 间距倍数）。
        /// TransomSpacing &lt; 1 或 EffectiveHeightMm(storeyHeightMm) ≤ TransomSpacing → 空。</summary>
        public IEnumerable<double> GetTransomOffsets(double storeyHeightMm)
        {
            if (TransomSpacing < 1.0) yield break;
            double height = EffectiveHeightMm(storeyHeightMm);
            if (height <= TransomSpacing) yield break;
            // The 1e-6 margin keeps a transom from landing on the top edge. Example: spacing 1000,
            // height 3000, sill 900 gives offsets 1000 and 2000, which are returned as 1900 and
            // 2900.
            for (double offset = TransomSpacing; offset < height - 1e-6; offset += TransomSpacing)
                yield return SillOffsetMm + offset;
        }

        public override IEnumerable<Vec2> GetSnapPoints()
        {
            yield return Start;
            yield return End;
            // Midpoint of the axis, offered as a third snap point.
            yield return new Vec2((Start.X + End.X) / 2.0, (Start.Y + End.Y) / 2.0);
        }

        public override bool HitTest(Vec2 world, double tol)
            => CadLine.PointToSegmentDistance(world, Start, End) <= (Thickness / 2.0) + tol;

        public override void Transform(System.Func<Vec2, Vec2> map)
        {
            Start = map(Start);
            End = map(End);
        }

        protected override Entity CloneCore()
            => new AecCurtainWall
            {
                Id = System.Guid.NewGuid(), LayerId = LayerId, LevelId = LevelId,
                Start = Start, End = End, MullionSpacing = MullionSpacing, Thickness = Thickness,
                HeightMm = HeightMm, SillOffsetMm = SillOffsetMm, TransomSpacing = TransomSpacing
            };

        public override void ApplyGeometryFrom(Entity source)
        {
            // A source of any other type is ignored without error; base geometry is applied before
            // the wall's own properties.
            if (source is not AecCurtainWall s) return;
            base.ApplyGeometryFrom(source);
            Start = s.Start;
            End = s.End;
            MullionSpacing = s.MullionSpacing;
            Thickness = s.Thickness;
            HeightMm = s.HeightMm;
            SillOffsetMm = s.SillOffsetMm;
            TransomSpacing = s.TransomSpacing;
        }

        /// <summary>玻璃外/内表面两条线（领域层几何，不依赖 SkiaSharp）。</summary>
        public IEnumerable<(Vec2 A, Vec2 B)> GetFaceLines()
        {
            if (Length < 1e-6 || Thickness <= 1e-9) yield break;
            Vec2 dir = Direction, perp = dir.Perp().Normalized();
            // The two lines are offset by half the thickness on either side of the axis, so the
            // gap between them equals Thickness.
            double half = Thickness / 2.0;
            yield return (Start + perp * half, End + perp * half);
            yield return (Start - perp * half, End - perp * half);
        }

        /// <summary>竖梃（垂直于主线的短线）集合。</summary>
        public IEnumerable<(Vec2 A, Vec2 B)> GetMullionLines()
        {
            if (Length < 1e-6 || MullionSpacing < 1) yield break;
            Vec2 dir = Direction, perp = dir.Perp().Normalized();
            // Each tick reaches 50 mm past each glass face, so it stays visible across the
            // thickness.
            double half = Thickness / 2.0 + 50;
            int count = (int)(Length / MullionSpacing);
            for (int i = 0; i <= count; i++)
            {
                // The clamp keeps every mullion point on the segment even if rounding pushes i
                // times the spacing past Length.
                double d = System.Math.Min(i * MullionSpacing, Length);
                Vec2 p = Start + dir * d;
                yield return (p - perp * half, p + perp * half);
            }
        }
    }
}
