using System.Text.Json.Serialization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities
{
    /// <summary>
    /// Cau thang than bo — doi tuong AEC.
    ///
    /// Hinh hoc duoc suy tu 3 input cua nguoi dung:
    /// <see cref="RiserCount"/> (so buoc), <see cref="RiseMm"/> (chieu cao leo)
    /// va <see cref="TreadDepthMm"/> (ban dap). Chieu cao buoc = leo / so buoc.
    /// Khi <see cref="RiseMm"/> bo trong (0) thi dung chieu cao tang.
    /// </summary>
    public sealed class AecStair : Entity
    {
        /// <summary>
        /// Ban dap mac dinh khi nguoi dung khong tu nhap.
        /// </summary>
        public const double DefaultTreadDepthMm = 280;
        /// <summary>
        /// Khoang chieu cao buoc an toan cho nha o.
        /// </summary>
        public const double MinRiserHeightMm = 150;
        public const double MaxRiserHeightMm = 180;
        /// <summary>
        /// Khoang cong thuc chuan <c>2 x CaoBac + BanDap</c> (goi la dong di
        /// lai), tu 600–620mm. Ra ngoai khoang thi chi la canh bao.
        /// </summary>
        public const double MinWalkingLineMm = 600;
        public const double MaxWalkingLineMm = 620;
        /// <summary>
        /// Chieu sau chieu nghi mac dinh khi nguoi dung khong tu nhap va
        /// chieu rong than thang bo trong.
        /// </summary>
        public const double DefaultLandingDepthMm = 1000;

        /// <summary>
        /// Duong giua (centreline) cua than thang do nguoi dung ve.
        /// </summary>
        public List<Vec2> Run { get; set; } = new List<Vec2>();
        /// <summary>
        /// So buoc.
        /// </summary>
        public int RiserCount { get; set; } = 14;
        /// <summary>
        /// Chieu rong than thang.
        /// </summary>
        public double Width { get; set; } = 1000;
        public double BaseOffsetMm { get; set; }
        public double RiseMm { get; set; }
        public double TreadDepthMm { get; set; }
        /// <summary>
        /// So chieu nghi rai deu tren than thang khi
        /// <see cref="LandingAfterRisers"/> trong.
        /// </summary>
        public int LandingCount { get; set; }
        /// <summary>
        /// Chieu sau mot chieu nghi (theo huong chay cua thang, khong
        /// phai <see cref="Width"/>). Bo 0 (hoac am) — dung <see cref="Width"/>,
        /// roi <see cref="DefaultLandingDepthMm"/>.
        /// </summary>
        public double LandingDepthMm { get; set; }
        /// <summary>
        /// Tong chieu dai duong chay.
        /// </summary>
        public double RunLength
        {
            get
            {
                double total = 0;
                // Fewer than 2 points gives 0.
                for (int i = 0; i < Run.Count - 1; i++)
                    total += Vec2.Distance(Run[i], Run[i + 1]);
                return total;
            }
        }

        [JsonIgnore]
        public int EffectiveRiserCount => Math.Max(1, RiserCount);

        /// <summary>
        /// Zero or negative landing depth falls back to the stair width, then to the default.
        /// </summary>
        [JsonIgnore]
        public double EffectiveLandingDepthMm =>
            LandingDepthMm > 0 ? LandingDepthMm : (Width > 0 ? Width : DefaultLandingDepthMm);

        /// <summary>
        /// Vi tri (so buoc <b>truoc</b> no) tung chieu nghi — tu
        /// <see cref="LandingAfterRisers"/> do nguoi dung chon, hoac chia deu
        /// theo <see cref="LandingCount"/>. Kep trong khoang 1–(so buoc − 1).
        /// </summary>
        [JsonIgnore]
        public IReadOnlyList<int> EffectiveLandingPositions
        {
            get
            {
                int maxK = EffectiveRiserCount - 1;
                // A stair with a single riser has no interior position to put a landing.
                if (maxK < 1) return Array.Empty<int>();

                // An explicit list overrides LandingCount completely. Out-of-range entries are
                // dropped silently here, and KiemTraSoLieu reports them.
                if (LandingAfterRisers.Count > 0)
                    return LandingAfterRisers
                        .Where(k => k >= 1 && k <= maxK)
                        .Distinct()
                        .OrderBy(k => k)
                        .ToList();

                int count = Math.Min(Math.Max(0, LandingCount), maxK);
                if (count == 0) return Array.Empty<int>();
                var positions = new List<int>(count);
                for (int i = 1; i <= count; i++)
                {
                    // Landings are spaced evenly by risers, not by length. Example: 14 risers with
                    // 2 landings gives 14/3 ≈ 4.67 → 5, then 9.33 → 9.
                    int k = (int)Math.Round(i * (double)EffectiveRiserCount / (count + 1),
                        MidpointRounding.AwayFromZero);
                    // Rounding can land on 0 or the last riser, so the value is clamped. Clamping
                    // can also create duplicates, which the Contains check drops, so fewer
                    // positions than LandingCount may come back.
                    k = Math.Clamp(k, 1, maxK);
                    if (!positions.Contains(k)) positions.Add(k);
                }
                return positions;
            }
        }

        [JsonIgnore]
        public double TotalLandingLengthMm => EffectiveLandingPositions.Count * EffectiveLandingDepthMm;

        /// <summary>
        /// Be day ban thang. <c>0</c> = chua nhap.
        /// </summary>
        public double WaistThicknessMm { get; set; }

        /// <summary>
        /// Da nhap be day ban thang hay chua.
        /// </summary>
        [JsonIgnore]
        public bool DaKhaiBanThang => WaistThicknessMm > 0;

        /// <summary>
        /// Dien tich mat bac va chieu nghi.
        /// </summary>
        [JsonIgnore]
        public double TreadAreaMm2
        {
            get
            {
                double width = Math.Max(0, Width);
                double runLength = RunLength;
                if (width <= 0 || runLength <= 1e-9 || Run.Count < 2) return 0;
                int treadRuns = Math.Max(0, EffectiveRiserCount - 1);
                // Landing length is capped at the run so that oversized landings cannot report
                // more area than the plan holds.
                double totalLanding = Math.Min(TotalLandingLengthMm, runLength);
                // treadRuns uses riser count − 1 because the last riser reaches the upper floor
                // without a tread of its own. This differs from ChiaDuongChay, which lays out
                // soBac steps.
                return (treadRuns * EffectiveTreadDepthMm + totalLanding) * width;
            }
        }

        /// <summary>
        /// Dien tich mat dung cua cac bac = chieu cao leo x chieu rong thang.
        /// </summary>
        public double RiserAreaMm2(double storeyHeightMm)
        {
            double width = Math.Max(0, Width);
            if (width <= 0 || Run.Count < 2 || RunLength <= 1e-9) return 0;
            return Math.Max(0, EffectiveRiseMm(storeyHeightMm)) * width;
        }

        /// <summary>
        /// The tich be tong (m3) cua ban thang, phan bac va chieu nghi.
        /// Tra 0 neu chua nhap be day ban thang.
        /// </summary>
        public double ConcreteVolumeM3(double storeyHeightMm)
        {
            if (!DaKhaiBanThang) return 0;

            double width = Math.Max(0, Width);
            double runLength = RunLength;
            if (width <= 0 || runLength <= 1e-9 || Run.Count < 2) return 0;

            double th = WaistThicknessMm;
            double totalLanding = Math.Min(TotalLandingLengthMm, runLength);
            double treadTotal = Math.Max(0, runLength - totalLanding);

            double risePerStorey = Math.Max(0, EffectiveRiseMm(storeyHeightMm));
            // EffectiveRiserCount is at least 1, so a RiserCount of 0 or less never divides by
            // zero.
            double riserHeight = risePerStorey / EffectiveRiserCount;

            // The slab is modelled as one inclined plate over the full horizontal tread length and
            // the full rise. The landings' horizontal share is counted again separately in
            // areaLanding.
            double areaTreads = Math.Sqrt(treadTotal * treadTotal + risePerStorey * risePerStorey) * width * th;
            // The triangular step fill is approximated as average height h/2 over the tread
            // length.
            double areaRiserFill = treadTotal * (riserHeight / 2) * width;
            double areaLanding = totalLanding * width * th;

            // All lengths are in mm, so mm³ is divided by 1e9 to get m³. Example: 3000mm × 150mm ×
            // 1000mm = 4.5e8 mm³ = 0.45 m³.
            return (areaTreads + areaRiserFill + areaLanding) / 1e9;
        }

        /// <summary>
        /// Ban dap thuc te cua tung bac — <c>TreadDepthMm</c> neu da nhap,
        /// khong thi <c>(RunLength − TotalLandingLength) / (so buoc − 1)</c>,
        /// cuoi cung <c>DefaultTreadDepthMm</c>.
        /// </summary>
        [JsonIgnore]
        public double EffectiveTreadDepthMm
        {
            get
            {
                if (TreadDepthMm > 0) return TreadDepthMm;
                int treadRuns = EffectiveRiserCount - 1;
                if (treadRuns < 1) return DefaultTreadDepthMm;
                double tread = RunLength - TotalLandingLengthMm;
                // If landings consume the run, the default tread is returned instead of a zero or
                // negative depth. Because of this, the tread ≤ 0 warning in KiemTraSoLieu only
                // fires for a negative TreadDepthMm-free case that cannot arise here.
                return tread > 1e-6 ? tread / treadRuns : DefaultTreadDepthMm;
            }
        }

        /// <summary>
        /// Chieu cao leo — <see cref="RiseMm"/> neu da nhap, khong thi chieu cao tang.
        /// </summary>
        public double EffectiveRiseMm(double storeyHeightMm) =>
            RiseMm > 0 ? RiseMm : storeyHeightMm;

        /// <summary>
        /// Khoang cach cao do tu tang cua cau thang toi tang ngay tren;
        /// null neu khong co tang tren.
        /// </summary>
        public static double? SanToiSanMm(Level? level, IReadOnlyList<Level> levels)
        {
            if (level == null) return null;
            Level? above = LevelHeights.Above(levels, level);
            return above != null ? above.ElevationMm - level.ElevationMm : null;
        }

        /// <summary>
        /// Chieu cao leo — <see cref="RiseMm"/> neu da nhap, khong thi san toi
        /// san, cuoi cung chieu cao tang.
        /// </summary>
        public double EffectiveRiseMm(Level? level, IReadOnlyList<Level> levels, double drawingDefaultMm)
        {
            if (RiseMm > 0) return RiseMm;
            double? song = SanToiSanMm(level, levels);
            // The floor-to-floor distance wins over storey height. The storey height is used only
            // when there is no level above or no level at all.
            return song ?? LevelHeights.StoreyHeightMm(level, drawingDefaultMm);
        }

        /// <summary>
        /// An unknown LevelId gives a null level, so the rise falls back to the drawing default.
        /// </summary>
        public double EffectiveRiseMm(ProjectDocument doc, double drawingDefaultMm) =>
            EffectiveRiseMm(doc.Levels.FirstOrDefault(l => l.Id == LevelId), doc.Levels, drawingDefaultMm);

        public double TopOffsetMm(double storeyHeightMm) => BaseOffsetMm + EffectiveRiseMm(storeyHeightMm);

        public double BaseElevationMm(double levelElevationMm) => levelElevationMm + BaseOffsetMm;

        public double TopElevationMm(double levelElevationMm, double storeyHeightMm) =>
            levelElevationMm + TopOffsetMm(storeyHeightMm);

        /// <summary>
        /// Chieu cao mot buoc = chieu cao leo / so buoc.
        /// </summary>
        public double RiserHeightMm(double storeyHeightMm) =>
            EffectiveRiseMm(storeyHeightMm) / EffectiveRiserCount;

        /// <summary>
        /// Dong di lai — 2 x chieu cao buoc + ban dap.
        /// </summary>
        public double WalkingLineMm(double storeyHeightMm) =>
            2 * RiserHeightMm(storeyHeightMm) + EffectiveTreadDepthMm;

        /// <summary>
        /// Kiem tra so lieu cau thang, tra ve cac canh bao.
        /// </summary>
        public IEnumerable<string> KiemTraSoLieu(double storeyHeightMm)
        {
            if (Run.Count < 2)
                yield return "Thang chưa có đường chạy — cần ít nhất 2 điểm.";
            if (RiserCount < 1)
            {
                yield return $"Số bậc = {RiserCount}: phải là số nguyên ≥ 1.";
                // Everything below divides by RiserCount, so validation stops here.
                yield break;
            }

            double rise = EffectiveRiseMm(storeyHeightMm);
            if (rise <= 0)
            {
                yield return "Chiều cao leo ≤ 0 — thang không lên tới đâu cả.";
                // With no rise, the riser height and walking-line checks would be meaningless.
                yield break;
            }

            double riser = RiserHeightMm(storeyHeightMm);
            if (riser < MinRiserHeightMm || riser > MaxRiserHeightMm)
                yield return $"Bậc cao {riser:0.#}mm, ngoài khoảng nhà ở {MinRiserHeightMm:0}–{MaxRiserHeightMm:0}mm " +
                             $"({rise:0}mm chia {RiserCount} bậc). Sửa số bậc hoặc sửa chiều cao leo.";

            double tread = EffectiveTreadDepthMm;
            if (tread <= 0)
                yield return "Bề rộng bậc ≤ 0 — đường chạy quá ngắn so với số bậc, hoặc chiếu nghỉ ăn hết đường chạy.";
            else
            {
                double walking = 2 * riser + tread;
                if (walking < MinWalkingLineMm || walking > MaxWalkingLineMm)
                    yield return $"Công thức đi lại 2h+b = {walking:0.#}mm, ngoài khoảng chuẩn {MinWalkingLineMm:0}–{MaxWalkingLineMm:0}mm " +
                                 $"(h={riser:0.#}, b={tread:0.#}).";
            }

            // Uses >= so landings that exactly fill the run are also flagged, matching the ≤1e-6
            // cut-off in ChiaDuongChay.
            if (EffectiveLandingPositions is { Count: > 0 } positions &&
                TotalLandingLengthMm >= RunLength)
            {
                yield return $"{positions.Count} chiếu nghỉ sâu {EffectiveLandingDepthMm:0}mm đã dài hơn cả đường chạy " +
                             $"({RunLength:0}mm) — không còn chỗ cho bậc nào.";
            }

            // Uses the raw list so the user sees which entries EffectiveLandingPositions dropped.
            var lanhDao = LandingAfterRisers.Where(k => k < 1 || k > EffectiveRiserCount - 1).ToList();
            if (lanhDao.Count > 0)
                yield return $"Chiếu nghỉ đặt sau bậc {string.Join(", ", lanhDao)} nằm ngoài khoảng " +
                             $"1–{EffectiveRiserCount - 1} nên bị bỏ qua.";
        }

        /// <summary>
        /// Box bao mat bang 2D (XY) cua cau thang — duong giua noi rong them
        /// nua chieu rong thang moi huong.
        /// </summary>
        public (Vec2 Min, Vec2 Max) PlanBounds()
        {
            // An empty run gives a degenerate box at the origin rather than throwing from Min/Max.
            if (Run.Count == 0) return (Vec2.Zero, Vec2.Zero);
            double half = Math.Max(0, Width) / 2;
            double minX = Run.Min(p => p.X) - half;
            double maxX = Run.Max(p => p.X) + half;
            double minY = Run.Min(p => p.Y) - half;
            double maxY = Run.Max(p => p.Y) + half;
            return (new(minX, minY), new(maxX, maxY));
        }

        /// <summary>
        /// Chia duong chay thanh cac doan cua tung buoc va chieu nghi:
        /// (<c>BatDau</c>, <c>KetThuc</c>, <c>Buoc</c>, <c>LaDoan</c> = chieu nghi).
        /// Chieu nghi sau <see cref="EffectiveLandingPositions"/> dai
        /// <see cref="EffectiveLandingDepthMm"/>; neu chieu nghi an het duong
        /// chay thi bo qua chieu nghi.
        /// </summary>
        IEnumerable<(double BatDau, double KetThuc, int Buoc, bool LaDoan)> ChiaDuongChay()
        {
            int soBac = EffectiveRiserCount;
            var viTri = EffectiveLandingPositions;
            double beSau = EffectiveLandingDepthMm;
            double tongChieu = RunLength - viTri.Count * beSau;
            // When the landings would use up the whole run, they are dropped here and the steps
            // spread over the full length. Otherwise banDap would be zero or negative and the
            // boxes would fold back on themselves.
            if (tongChieu <= 1e-6) { viTri = Array.Empty<int>(); tongChieu = RunLength; }

            // Each step gets an equal share of the leftover run, divided by the full riser count
            // rather than riser count − 1. So the plan spacing can differ from
            // EffectiveTreadDepthMm. Example: a 4000mm run, 1 landing of 1000mm and 14 risers
            // gives 3000/14 ≈ 214.3mm per step.
            double banDap = tongChieu / soBac;
            int daChen = 0;
            for (int r = 1; r <= soBac; r++)
            {
                double dsChenTruoc = daChen * beSau;
                // Landings already passed push every later step forward by their depth. This is
                // why daChen is only incremented after the landing segment is yielded.
                double ketThucBac = r * banDap + dsChenTruoc;
                yield return ((r - 1) * banDap + dsChenTruoc, ketThucBac, r, false);

                // A landing segment carries the same Buoc as the step before it. Callers rely on
                // this: GetStepBoxes puts it at that step's top, and GetRiserLines uses it to skip
                // the step end.
                if (viTri.Contains(r))
                {
                    yield return (ketThucBac, ketThucBac + beSau, r, true);
                    daChen++;
                }
            }
        }

        /// <summary>
        /// Hop 3D bao tung buoc va tung chieu nghi.
        /// </summary>
        public IEnumerable<(Vec2 Min, Vec2 Max, double ZBase, double ZTop, bool LaDoan)> GetStepBoxes(
            double levelElevationMm, double storeyHeightMm)
        {
            if (Run.Count < 2) yield break;
            if (RiserCount < 1) yield break;
            if (RunLength < 1e-6) yield break;

            double baseZ = BaseElevationMm(levelElevationMm);
            double h = RiserHeightMm(storeyHeightMm);
            double half = Math.Max(0, Width) / 2;

            foreach (var (batDau, ketThuc, buoc, laDoan) in ChiaDuongChay())
            {
                // A point that cannot be located ends the sequence; later steps would also lie
                // beyond the run.
                if (!TryPointAtDistance(batDau, out var p0) || !TryPointAtDistance(ketThuc, out var p1))
                    break;

                double minX = Math.Min(p0.X, p1.X) - half, maxX = Math.Max(p0.X, p1.X) + half;
                double minY = Math.Min(p0.Y, p1.Y) - half, maxY = Math.Max(p0.Y, p1.Y) + half;
                yield return (new(minX, minY), new(maxX, maxY),
                    baseZ + (buoc - 1) * h, baseZ + buoc * h, laDoan);
            }
        }

        public override IEnumerable<Vec2> GetSnapPoints() => Run;

        public override bool HitTest(Vec2 world, double tol)
        {
            for (int i = 0; i < Run.Count - 1; i++)
            {
                // The hit band is half the width plus the tolerance on each side of the
                // centreline.
                if (CadLine.PointToSegmentDistance(world, Run[i], Run[i + 1]) <= Width / 2 + tol)
                    return true;
            }
            return false;
        }

        public override void Transform(Func<Vec2, Vec2> map)
        {
            for (int i = 0; i < Run.Count; i++) Run[i] = map(Run[i]);
        }

        /// <summary>
        /// The clone gets a new Id, and the lists are copied so later edits to either stair don't
        /// affect the other.
        /// </summary>
        protected override Entity CloneCore() => new AecStair
        {
            Id = Guid.NewGuid(),
            LayerId = LayerId,
            LevelId = LevelId,
            Run = new List<Vec2>(Run),
            RiserCount = RiserCount,
            Width = Width,
            BaseOffsetMm = BaseOffsetMm,
            RiseMm = RiseMm,
            TreadDepthMm = TreadDepthMm,
            LandingCount = LandingCount,
            LandingDepthMm = LandingDepthMm,
            WaistThicknessMm = WaistThicknessMm,
            ConcreteGrade = ConcreteGrade,
            LandingAfterRisers = new List<int>(LandingAfterRisers),
        };

        public override void ApplyGeometryFrom(Entity source)
        {
            // Sources of another type are ignored entirely, including the base geometry.
            if (source is not AecStair s) return;
            base.ApplyGeometryFrom(source);
            Run = new List<Vec2>(s.Run);
            RiserCount = s.RiserCount;
            Width = s.Width;
            BaseOffsetMm = s.BaseOffsetMm;
            RiseMm = s.RiseMm;
            TreadDepthMm = s.TreadDepthMm;
            LandingCount = s.LandingCount;
            LandingDepthMm = s.LandingDepthMm;
            WaistThicknessMm = s.WaistThicknessMm;
            ConcreteGrade = s.ConcreteGrade;
            LandingAfterRisers = new List<int>(s.LandingAfterRisers);
        }

        /// <summary>
        /// Vach ngang cuoi moi buoc, trai het chieu rong <see cref="Width"/>.
        /// </summary>
        public IEnumerable<(Vec2 A, Vec2 B)> GetRiserLines()
        {
            if (Run.Count < 2) yield break;
            if (RiserCount < 1) yield break;
            if (RunLength < 1e-6) yield break;

            var doan = ChiaDuongChay().ToList();
            for (int i = 0; i < doan.Count; i++)
            {
                // When the next segment shares this Buoc, this one is a step followed by a
                // landing. The riser line is then drawn at the landing's far end instead, so no
                // line appears at the step/landing joint.
                if (i + 1 < doan.Count && doan[i + 1].Buoc == doan[i].Buoc) continue;

                if (!PointAtDistance(doan[i].KetThuc, out var p, out var dir)) break;
                var perp = dir.Perp().Normalized();
                yield return (p - perp * (Width / 2), p + perp * (Width / 2));
            }
        }

        /// <summary>
        /// Hai duong mep than thang.
        /// </summary>
        public IEnumerable<(Vec2 A, Vec2 B)> GetStringerLines()
        {
            if (Run.Count < 2 || Width <= 1e-9) yield break;

            foreach (var mep in new[] { MepVe(Width / 2), MepVe(-Width / 2) })
                for (int i = 0; i < mep.Count - 1; i++)
                    yield return (mep[i], mep[i + 1]);
        }

        List<Vec2> MepVe(double doDay)
        {
            int n = Run.Count;
            var ketQua = new List<Vec2>(n);
            for (int i = 0; i < n; i++)
            {
                var vaoI = i > 0 ? Run[i] - Run[i - 1] : Vec2.Zero;
                var raI = i < n - 1 ? Run[i + 1] - Run[i] : Vec2.Zero;
                double dodaiVao = vaoI.Length, dodaiRa = raI.Length;
                bool coVao = dodaiVao > 1e-9, coRa = dodaiRa > 1e-9;

                // A point with zero-length neighbours on both sides is kept unshifted so the edge
                // keeps one vertex per Run point.
                if (!coVao && !coRa) { ketQua.Add(Run[i]); continue; }

                var phapVao = coVao ? (vaoI * (1 / dodaiVao)).Perp().Normalized() : Vec2.Zero;
                var phapRa = coRa ? (raI * (1 / dodaiRa)).Perp().Normalized() : Vec2.Zero;

                if (!coVao) { ketQua.Add(Run[i] + phapRa * doDay); continue; }
                if (!coRa) { ketQua.Add(Run[i] + phapVao * doDay); continue; }

                var banPhan = phapVao + phapRa;
                double doDaiBan = banPhan.Length;
                // Opposite normals mean the path reverses on itself, so there is no bisector and
                // the incoming normal is used.
                if (doDaiBan < 1e-9) { ketQua.Add(Run[i] + phapVao * doDay); continue; }
                banPhan *= 1 / doDaiBan;
                double khopGiac = Vec2.Dot(banPhan, phapVao);
                // The bisector offset is scaled by 1/cos(half-angle) so both edges stay Width/2
                // from each segment. The 0.25 floor caps the miter at 4× the offset for very sharp
                // turns.
                ketQua.Add(Run[i] + banPhan * (doDay / Math.Max(khopGiac, 0.25)));
            }
            return ketQua;
        }

        bool TryPointAtDistance(double dist, out Vec2 point)
        {
            if (PointAtDistance(dist, out point, out _)) return true;
            // This absorbs floating-point overshoot past the end, e.g. when the last step end sums
            // slightly over RunLength. Such a point snaps to the final vertex instead of ending
            // the box loop.
            if (Run.Count >= 2 && dist <= RunLength + 1e-6)
            {
                point = Run[^1];
                return true;
            }
            return false;
        }

        bool PointAtDistance(double dist, out Vec2 point, out Vec2 direction)
        {
            point = Vec2.Zero;
            direction = new Vec2(1, 0);
            double consLai = dist;
            for (int i = 0; i < Run.Count - 1; i++)
            {
                var a = Run[i]; var b = Run[i + 1];
                var seg = b - a;
                double segLen = seg.Length;
                // Zero-length segments are skipped so direction never divides by zero.
                if (segLen < 1e-9) continue;

                if (consLai <= segLen)
                {
                    direction = seg * (1 / segLen);
                    point = a + direction * consLai;
                    return true;
                }
                consLai -= segLen;
            }

            // When dist is past the end, point and direction still describe the last vertex, but
            // false is returned so callers can tell they overran.
            if (Run.Count >= 2)
            {
                var a = Run[^2]; var b = Run[^1];
                var seg = b - a;
                double segLen = seg.Length;
                direction = segLen > 1e-9 ? seg * (1 / segLen) : new Vec2(1, 0);
                point = b;
            }
            return false;
        }

        /// <summary>
        /// So buoc ma sau do dat chieu nghi, do nguoi dung chon.
        /// </summary>
        public List<int> LandingAfterRisers { get; set; } = new List<int>();

        public string ConcreteGrade { get; set; } = "";
    }
}
