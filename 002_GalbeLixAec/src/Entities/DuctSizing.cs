using System;

namespace GalbeLix.Aec.Entities
{
    /// <summary>
    /// 风管换算与尺寸校核 — 纯静态工具。统一单位：流量 m³/h、面积 m²、速度 m/s、
    /// 几何量 mm。矩形风管等效直径 `De = 1.3 · (a·b)^0.625 / (a+b)^0.25`（a/b 取毫米）。
    /// 本类只做纯数学，不依赖 Entity/Document/WPF/渲染。
    /// </summary>
    public static class DuctSizing
    {
        /// <summary>主干推荐风速上限（m/s）。</summary>
        public const double MainMaxVelocityMs = 6.0;

        /// <summary>支管推荐风速上限（m/s）。</summary>
        public const double BranchMaxVelocityMs = 4.5;

        /// <summary>终端段（接风口前的短支管）推荐风速上限（m/s）。</summary>
        public const double TerminalNeckMaxVelocityMs = 2.5;

        /// <summary>默认弯头中心曲率半径系数（R/W），ASHRAE 常用 1.5–2.5；本阶段默认 1.5 方便计算，
        /// 不区分 A/B/C 类弯头阻力系数库。</summary>
        public const double DefaultElbowRadiusFactor = 1.5;

        /// <summary>瓦特 → 英热单位/时（1 W = 3.412142 BTU/h）。</summary>
        public const double BtuHPerWatt = 3.412142;

        /// <summary>按风管角色给推荐上限（改速/改弯的参考线，不强制）。</summary>
        public static double RecommendedMaxVelocityMs(DuctRole role)
            => role == DuctRole.Main ? MainMaxVelocityMs : BranchMaxVelocityMs;

        /// <summary>矩形风管等效直径（返回 mm；任一边 &lt;= 0 返回 0）：<c>De = 1.3·(a·b)^0.625 / (a+b)^0.25</c>，
        /// <paramref name="aMm"/>/<paramref name="bMm"/> 为矩形宽高，单位 mm。</summary>
        public static double EquivalentDiameterMm(double aMm, double bMm)
        {
            // Non-positive sides return 0 rather than a NaN or a meaningless value from Pow.
            if (aMm <= 0 || bMm <= 0) return 0.0;
            // Example: a 1000 × 1000 mm square gives 1.3·5623/6.687 ≈ 1093 mm, larger than its
            // side.
            return 1.3 * Math.Pow(aMm * bMm, 0.625) / Math.Pow(aMm + bMm, 0.25);
        }

        /// <summary>已知一边 + 目标等效直径反解另一边，二分求解（200 步），
        /// 单调性由 <see cref="EquivalentDiameterMm"/> 保证；<paramref name="deMm"/> 或
        /// <paramref name="knownSideMm"/> &lt;= 0 → 0。</summary>
        public static double RectSideForEquivalentMm(double deMm, double knownSideMm)
        {
            if (deMm <= 0 || knownSideMm <= 0) return 0.0;

            // 另一边搜索上限：初值 max(deMm, knownSideMm)·2，最多翻倍 40 次确保 De(known, hi) ≥ deMm 被包含；
            // 仍不包含 → 目标边不存在 → 返回 0。
            double lo = 0.001, hi = Math.Max(deMm, knownSideMm) * 2.0;
            // For a fixed known side, De rises with the other side, so doubling hi brackets the
            // target. The 40 doublings cap the search.
            for (int i = 0; i < 40 && EquivalentDiameterMm(knownSideMm, hi) < deMm; i++) hi *= 2.0;
            // If the target is still not reached after the cap, no side reaches deMm, so 0 is
            // returned.
            if (EquivalentDiameterMm(knownSideMm, hi) < deMm) return 0.0;

            // 二分：下界 0.001 mm，不变式 De(known, hi) ≥ deMm；200 步。
            for (int i = 0; i < 200; i++)
            {
                double mid = (lo + hi) / 2.0;
                // lo stays below the target and hi at or above it. 200 halvings shrink the bracket
                // to the limit of double precision.
                if (EquivalentDiameterMm(knownSideMm, mid) < deMm) lo = mid; else hi = mid;
            }
            // Example: a target of about 1093 mm with a 1000 mm known side returns about 1000 mm.
            return (lo + hi) / 2.0;
        }

        /// <summary>矩形实际截面积 m²（宽高在 mm，返回 <c>width·height/1e6</c>）；任一边 &lt;= 0 返回 0。</summary>
        public static double RectAreaM2(double widthMm, double heightMm)
            => widthMm <= 0 || heightMm <= 0 ? 0.0 : widthMm * heightMm / 1e6;

        /// <summary>圆截面积 m²（直径 mm）；<paramref name="diameterMm"/> &lt;= 0 返回 0。</summary>
        public static double RoundAreaM2(double diameterMm)
            => diameterMm <= 0 ? 0.0 : Math.PI * diameterMm * diameterMm / 4.0 / 1e6;

        /// <summary>风速 m/s = <c>airflowM3H / 3600 / areaM2</c>（areaM2 &lt;= ~0 返回 0）。</summary>
        public static double VelocityMs(double airflowM3H, double areaM2)
            => areaM2 <= 1e-12 ? 0.0 : airflowM3H / 3600.0 / areaM2;

        /// <summary>在 <paramref name="maxVelocityMs"/> 下维持 <paramref name="airflowM3H"/> 所需截面积 m²
        /// = <c>airflowM3H / 3600 / maxVelocityMs</c>（maxVelocityMs &lt;= 0 或 airflow ≤ 0 返回 0）。</summary>
        public static double RequiredAreaM2(double airflowM3H, double maxVelocityMs)
            => maxVelocityMs <= 1e-9 || airflowM3H <= 0 ? 0.0 : airflowM3H / 3600.0 / maxVelocityMs;

        /// <summary>把 <see cref="RequiredAreaM2"/> 反解为圆直径 ⇒ <c>sqrt(4·A/π)·1000</c> mm（
        /// 即直径 = sqrt(4A/π)，单位换算到 mm）；areaM2 &lt;= 0 → 0。</summary>
        public static double RoundDiameterForAreaMm(double areaM2)
            => areaM2 <= 0 ? 0.0 : Math.Sqrt(4.0 * areaM2 / Math.PI) * 1000.0;
    }
}
