/*
 * Converts hatch boundary paths read through ACadSharp into one flat polygon, and carries a hatch
 * annotation flag and annotation scales through entity extended data. MotVongBien flattens each
 * path's line, bulged polyline, arc, ellipse and spline edges into point loops through ThemDiem,
 * ThemCung, ThemDaTuyen and ThemSpline. ExtractHatchBoundary then ranks the loops by area, sets
 * each loop's winding from its nesting depth and stitches them into one ring with KhauVong. On
 * import, DocTiLeChuGiaiVungTo queues scales in a static list that ApTiLeChuGiaiLucNhap applies to
 * the project document afterwards, so every hatch must be read before that apply step.
 */
using System.Text.Json;
using ACadSharp;
using ACadSharp.Header;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.Entities;
using ACadSharp.XData;
using GalbeLix.Aec;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using CSMath;
using Point = ACadSharp.Entities.Point;

namespace GalbeLix.IO.Dwg;

public sealed partial class ACadSharpDwgExchange : IDwgExporter, IDwgImporter
{
	/// <summary>
	/// Returns the radius factor for the interior vertices of an arc polygon so that its fan area
	/// from the centre equals the sector area tongGoc/2, with both ends kept on the unit radius.
	/// With segment angle θ and s = sin θ, the fan area is k·s + (soDoan−2)·k²·s/2, and the
	/// quadratic is solved for k. Example: tongGoc = π/2 and soDoan = 2 give s ≈ 0.7071 and k ≈
	/// 1.1107.
	/// </summary>
	internal static double HeSoGiuDienTich(double tongGoc, int soDoan) {
		double s = Math.Sin(tongGoc / soDoan);
		// Written as a negated comparison so that a NaN sine also falls back to the neutral factor
		// 1.
		if (!(s > 1e-15) || soDoan < 2) {
			return 1;
		}
		// With two segments there is no quadratic term, so k·s = tongGoc/2 is solved directly.
		if (soDoan == 2) {
			return tongGoc / (2 * s);
		}
		double a = (soDoan - 2) * s;
		double k = (-2 * s + Math.Sqrt(4 * s * s + 4 * a * tongGoc)) / (2 * a);
		return double.IsFinite(k) && k > 0 ? k : 1;
	}

	/// <summary>
	/// Turns a stored start and end angle into a start angle and a signed sweep. For a clockwise
	/// edge, both the start and the sweep are negated.
	/// </summary>
	internal static (double t0, double quet) GocQuetCanh(double dau, double cuoi, bool nguocKim) {
		if (!double.IsFinite(dau) || !double.IsFinite(cuoi)) {
			return (0, 0);
		}
		const double del = 2 * Math.PI;
		double n = cuoi - dau;
		// Wraps the difference into [0, 2π). An exact whole turn wraps to 0, so the next check
		// turns it back into a full circle. Example: 0 to 2π gives q = 2π, not 0.
		double q = n - del * Math.Floor(n / del);
		if (q < 1e-12 && Math.Abs(n) > 1e-9) {
			q = del;
		}
		return nguocKim ? (dau, q) : (-dau, -q);
	}

	/// <summary>
	/// Returns the squared diagonal of the loop's bounding box. It scales the degenerate-area test
	/// in ExtractHatchBoundary.
	/// </summary>
	private static double DuongCheo2(List<Vec2> v) {
		double x1 = double.MaxValue, y1 = double.MaxValue, x2 = double.MinValue, y2 = double.MinValue;
		foreach (Vec2 p in v) {
			x1 = Math.Min(x1, p.X);
			y1 = Math.Min(y1, p.Y);
			x2 = Math.Max(x2, p.X);
			y2 = Math.Max(y2, p.Y);
		}
		double dx = x2 - x1;
		double dy = y2 - y1;
		return dx * dx + dy * dy;
	}

	/// <summary>
	/// Shoelace formula: the result is positive for a counterclockwise loop and negative for a
	/// clockwise one.
	/// </summary>
	private static double DienTichCoDau(List<Vec2> p) {
		double t = 0;
		for (int i = 0; i < p.Count; i++) {
			Vec2 a = p[i];
			Vec2 b = p[(i + 1) % p.Count];
			t += a.X * b.Y - b.X * a.Y;
		}
		return t / 2;
	}

	/// <summary>
	/// Even-odd ray-crossing test, using a ray toward +X. The Y-straddle check runs first and
	/// short-circuits, so the division never sees equal Y values.
	/// </summary>
	private static bool TrongDaGiac(List<Vec2> p, Vec2 q) {
		bool trong = false;
		int j = p.Count - 1;
		for (int i = 0; i < p.Count; j = i++) {
			if (p[i].Y > q.Y != p[j].Y > q.Y && q.X < (p[j].X - p[i].X) * (q.Y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X) {
				trong = !trong;
			}
		}
		return trong;
	}

	/// <summary>
	/// Decides whether ring a lies inside ring b by majority vote. It samples up to about 16 edge
	/// midpoints of a. Midpoints outside b's bounding box count as outside, and midpoints within
	/// eps of b's edges are skipped. A tie returns false.
	/// </summary>
	private static bool NamTrong(List<Vec2> a, List<Vec2> b) {
		double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
		foreach (Vec2 p in b) {
			minX = Math.Min(minX, p.X);
			minY = Math.Min(minY, p.Y);
			maxX = Math.Max(maxX, p.X);
			maxY = Math.Max(maxY, p.Y);
		}
		// The tolerance is relative to b's larger extent, which keeps the test independent of
		// drawing units.
		double eps = 1e-7 * Math.Max(maxX - minX, maxY - minY);
		int trong = 0, ngoai = 0;
		int buoc = Math.Max(1, a.Count / 16);
		for (int i = 0; i < a.Count; i += buoc) {
			Vec2 m = new((a[i].X + a[(i + 1) % a.Count].X) / 2, (a[i].Y + a[(i + 1) % a.Count].Y) / 2);
			if (m.X < minX - eps || m.X > maxX + eps || m.Y < minY - eps || m.Y > maxY + eps) {
				ngoai++;
				continue;
			}
			double d = double.MaxValue;
			// The scan stops as soon as a segment comes within eps, because the midpoint is then
			// skipped anyway.
			for (int j = 0; j < b.Count && d > eps; j++) {
				d = Math.Min(d, KhoangCachDoan(m, b[j], b[(j + 1) % b.Count]));
			}
			if (d <= eps) {
				continue;
			}
			if (TrongDaGiac(b, m)) {
				trong++;
			} else {
				ngoai++;
			}
		}
		return trong > ngoai;
	}

	/// <summary>
	/// Distance from p to segment ab. The projection parameter is clamped to [0,1], and a
	/// zero-length segment measures to a.
	/// </summary>
	private static double KhoangCachDoan(Vec2 p, Vec2 a, Vec2 b) {
		double dx = b.X - a.X;
		double dy = b.Y - a.Y;
		double doDai = dx * dx + dy * dy;
		double t = doDai > 0 ? Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / doDai, 0, 1) : 0;
		return Vec2.Distance(p, new Vec2(a.X + dx * t, a.Y + dy * t));
	}

	/// <summary>
	/// kieuDao, when set to 1 or 2, drops nested loops by depth: 2 drops every loop inside another,
	/// and 1 drops loops two or more levels deep.
	/// </summary>
	private static List<Vec2> ExtractHatchBoundary(global::ACadSharp.Entities.Hatch hatch, int? kieuDao = null) {
		List<List<Vec2>> vong = MotVongBien(hatch).ToList();
		if (vong.Count > 1) {
			// Drops loops whose area is negligible against their squared extent, but only if at
			// least one loop survives.
			List<List<Vec2>> coBan = vong.Where(v => Math.Abs(DienTichCoDau(v)) > 1e-9 * DuongCheo2(v)).ToList();
			if (coBan.Count > 0) {
				vong = coBan;
			}
		}

		if (vong.Count <= 1) {
			return vong.Count == 1 ? vong[0] : new List<Vec2>();
		}

		List<double> dienTich = vong.Select(DienTichCoDau).ToList();
		// Loop indices sorted by absolute area. The largest becomes the outer ring and is turned
		// counterclockwise.
		List<int> rong = Enumerable.Range(0, vong.Count).OrderByDescending(i => Math.Abs(dienTich[i])).ToList();
		int goc = rong[0];
		List<Vec2> ket = new(vong[goc]);
		if (dienTich[goc] < 0) {
			ket.Reverse();
		}
		// The other loops are stitched in order of their rightmost X, the same point KhauVong
		// bridges from.
		foreach (int i in rong.Skip(1).OrderByDescending(i => vong[i].Max(p => p.X))) {
			List<Vec2> v = new(vong[i]);
			int lo = 0;
			// lo counts the larger loops that contain this one, which gives its nesting depth.
			for (int j = 0; j < vong.Count; j++) {
				if (j != i && Math.Abs(dienTich[j]) > Math.Abs(dienTich[i]) && NamTrong(vong[i], vong[j])) {
					lo++;
				}
			}
			if (kieuDao == 2 && lo >= 1) {
				continue;
			}
			if (kieuDao == 1 && lo >= 2) {
				continue;
			}
			// Parsed as (odd depth) == (positive area). Loops at odd depth end up clockwise, and
			// loops at even depth end up counterclockwise.
			if (lo % 2 == 1 == dienTich[i] > 0) {
				v.Reverse();
			}
			ket = KhauVong(ket, v);
		}
		return ket;
	}

	/// <summary>
	/// Splices loop v into dich through a zero-width bridge. The bridge runs from v's rightmost
	/// vertex (the first one found on ties) to the nearest vertex of dich. Both lists must be
	/// non-empty, which MotVongBien's three-point minimum provides.
	/// </summary>
	private static List<Vec2> KhauVong(List<Vec2> dich, List<Vec2> v) {
		int goc = 0;
		for (int i = 1; i < v.Count; i++) {
			if (v[i].X > v[goc].X) {
				goc = i;
			}
		}
		int to = 0;
		double toT = double.MaxValue;
		for (int i = 0; i < dich.Count; i++) {
			double d = Vec2.Distance(dich[i], v[goc]);
			if (d < toT) {
				toT = d;
				to = i;
			}
		}
		List<Vec2> ketQua = new(dich.Count + v.Count + 2);
		ketQua.AddRange(dich.Take(to + 1));
		// Walks all of v and returns to its start vertex, then returns to dich[to], so the bridge
		// is traversed both ways. The capacity of Count + Count + 2 is exact.
		for (int i = 0; i <= v.Count; i++) {
			ketQua.Add(v[(goc + i) % v.Count]);
		}
		ketQua.Add(dich[to]);
		ketQua.AddRange(dich.Skip(to + 1));
		return ketQua;
	}

	/// <summary>
	/// Edges are appended in their stored order, and edge types not matched here add nothing. The
	/// closing point is dropped when it repeats the first within 1e-6, and only loops with three or
	/// more points are yielded.
	/// </summary>
	private static IEnumerable<List<Vec2>> MotVongBien(global::ACadSharp.Entities.Hatch hatch) {
		foreach (global::ACadSharp.Entities.Hatch.BoundaryPath bp in hatch.Paths) {
			List<Vec2> pts = new();
			foreach (global::ACadSharp.Entities.Hatch.BoundaryPath.Edge edge in bp.Edges) {
				switch (edge) {
					case global::ACadSharp.Entities.Hatch.BoundaryPath.Polyline pl:
						ThemDaTuyen(pts, pl);
						break;
					case global::ACadSharp.Entities.Hatch.BoundaryPath.Line l:
						ThemDiem(pts, new Vec2(l.Start.X, l.Start.Y));
						ThemDiem(pts, new Vec2(l.End.X, l.End.Y));
						break;
					case global::ACadSharp.Entities.Hatch.BoundaryPath.Arc arc:
						if (arc.Radius > 0 && double.IsFinite(arc.Radius)) {
							var (t0, quet) = GocQuetCanh(arc.StartAngle, arc.EndAngle, arc.CounterClockWise);
							double r = arc.Radius;
							ThemCung(pts, new Vec2(arc.Center.X, arc.Center.Y), new Vec2(r, 0), new Vec2(0, r), t0, quet, r);
						}
						break;
					case global::ACadSharp.Entities.Hatch.BoundaryPath.Ellipse e:
						// The second axis is the major axis turned 90° counterclockwise and scaled
						// by RadiusRatio, so ThemCung traces centre + u·cos t + v·sin t.
						Vec2 truc = new(e.MajorAxisEndPoint.X, e.MajorAxisEndPoint.Y);
						double aE = truc.Length;
						if (aE > 0 && double.IsFinite(aE) && double.IsFinite(e.RadiusRatio)) {
							var (t0, quet) = GocQuetCanh(e.StartAngle, e.EndAngle, e.CounterClockWise);
							ThemCung(pts, new Vec2(e.Center.X, e.Center.Y), truc, new Vec2(-truc.Y * e.RadiusRatio, truc.X * e.RadiusRatio),
								t0, quet, aE);
						}
						break;
					case global::ACadSharp.Entities.Hatch.BoundaryPath.Spline sp:
						ThemSpline(pts, sp);
						break;
				}
			}
			if (pts.Count >= 3) {
				if (Vec2.Distance(pts[0], pts[^1]) < 1e-6) {
					pts.RemoveAt(pts.Count - 1);
				}
				if (pts.Count >= 3) {
					yield return pts;
				}
			}
		}
	}

	/// <summary>
	/// Skips non-finite points and points within 1e-9 on both axes of the previous one. This
	/// removes the shared endpoints between consecutive edges.
	/// </summary>
	private static void ThemDiem(List<Vec2> pts, Vec2 p) {
		if (!double.IsFinite(p.X) || !double.IsFinite(p.Y)) {
			return;
		}
		if (pts.Count > 0 && Math.Abs(pts[^1].X - p.X) < 1e-9 && Math.Abs(pts[^1].Y - p.Y) < 1e-9) {
			return;
		}
		pts.Add(p);
	}

	private static void ThemCung(List<Vec2> pts, Vec2 tam, Vec2 u, Vec2 v, double t0, double quet, double banKinhLon) {
		if (!double.IsFinite(quet) || !double.IsFinite(banKinhLon) || !double.IsFinite(t0)) {
			return;
		}
		// Step angle with cos(step/2) = 0.9995, so the chord sag is at most 0.05% of the radius.
		// Example: the step is about 0.0632 rad, so a sweep of π/2 needs 25 segments and a full
		// circle needs 100.
		double buocGoc = 2 * Math.Acos(0.9995);
		int soDoan = Math.Clamp((int)Math.Ceiling(Math.Abs(quet) / buocGoc), 2, ToiDaDoanMotCanh);
		double heSo = HeSoGiuDienTich(Math.Abs(quet), soDoan);
		for (int i = 0; i <= soDoan; i++) {
			double t = t0 + quet * i / soDoan;
			// The end vertices stay on the true curve so that they meet neighbouring edges, and
			// only the interior vertices take the area-preserving factor.
			double k = i == 0 || i == soDoan ? 1 : heSo;
			double c = Math.Cos(t) * k;
			double s = Math.Sin(t) * k;
			ThemDiem(pts, new Vec2(tam.X + u.X * c + v.X * s, tam.Y + u.Y * c + v.Y * s));
		}
	}

	/// <summary>
	/// Each vertex's Z holds the bulge of the segment that starts at it, and a non-finite Z counts
	/// as a straight segment. A closed polyline gets an extra segment back to vertex 0.
	/// </summary>
	private static void ThemDaTuyen(List<Vec2> pts, global::ACadSharp.Entities.Hatch.BoundaryPath.Polyline pl) {
		global::System.Collections.Generic.List<XYZ> tinh = pl.Vertices;
		int n = tinh.Count;
		if (n == 0) {
			return;
		}
		ThemDiem(pts, new Vec2(tinh[0].X, tinh[0].Y));
		int doan = pl.IsClosed ? n : n - 1;
		for (int i = 0; i < doan; i++) {
			Vec2 cuoi = new(tinh[(i + 1) % n].X, tinh[(i + 1) % n].Y);
			double bulge = double.IsFinite(tinh[i].Z) ? tinh[i].Z : 0;
			if (BulgeArc.TryResolve(new Vec2(tinh[i].X, tinh[i].Y), cuoi, bulge,
				out Vec2 tam, out double r, out double t0, out double quet)) {
				ThemCung(pts, tam, new Vec2(r, 0), new Vec2(0, r), t0, quet, r);
			} else {
				ThemDiem(pts, cuoi);
			}
		}
	}

	private static void ThemSpline(List<Vec2> pts, global::ACadSharp.Entities.Hatch.BoundaryPath.Spline sp) {
		int bac = sp.Degree;
		global::System.Collections.Generic.List<XYZ> cp = sp.ControlPoints;
		global::System.Collections.Generic.List<double> nut = sp.Knots;
		int n = cp.Count;
		// Invalid control data falls back to the fit points. A clamped knot vector needs exactly n
		// + degree + 1 knots.
		if (n < 2 || bac < 1 || nut.Count != n + bac + 1 || cp.Any(c => !double.IsFinite(c.X) || !double.IsFinite(c.Y))) {
			foreach (XY tc in sp.FitPoints)
				ThemDiem(pts, new Vec2(tc.X, tc.Y));
			return;
		}
		double x1 = double.MaxValue, y1 = double.MaxValue, x2 = double.MinValue, y2 = double.MinValue;
		foreach (XYZ c in cp) {
			x1 = Math.Min(x1, c.X);
			y1 = Math.Min(y1, c.Y);
			x2 = Math.Max(x2, c.X);
			y2 = Math.Max(y2, c.Y);
		}
		// The flatness tolerance is relative to the diagonal of the control points' bounding box.
		double dungSai = DoVongSplineTuongDoi * Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
		// Scratch buffers shared by every Diem call. This works because each call finishes before
		// the next one starts.
		double[] hx = new double[bac + 1], hy = new double[bac + 1], hw = new double[bac + 1];

		// Evaluates the curve with de Boor's algorithm in homogeneous coordinates. For a rational
		// spline the weight is read from each control point's positive Z.
		Vec2 Diem(double u) {
			int k = bac;
			// The span search stops at n−1, so the final knot value is evaluated at the end of the
			// last span.
			while (k < n - 1 && u >= nut[k + 1]) {
				k++;
			}
			for (int i = 0; i <= bac; i++) {
				XYZ c = cp[k - bac + i];
				double w = sp.IsRational && c.Z > 0 ? c.Z : 1;
				hx[i] = c.X * w;
				hy[i] = c.Y * w;
				hw[i] = w;
			}
			for (int r = 1; r <= bac; r++) {
				for (int i = bac; i >= r; i--) {
					int chi = k - bac + i;
					double mau = nut[chi + bac - r + 1] - nut[chi];
					double a = mau > 0 ? (u - nut[chi]) / mau : 0;
					hx[i] = (1 - a) * hx[i - 1] + a * hx[i];
					hy[i] = (1 - a) * hy[i - 1] + a * hy[i];
					hw[i] = (1 - a) * hw[i - 1] + a * hw[i];
				}
			}
			return hw[bac] == 0 ? new Vec2(hx[bac], hy[bac]) : new Vec2(hx[bac] / hw[bac], hy[bac] / hw[bac]);
		}

		int soDiem = 0;

		// Recursive midpoint subdivision, emitting only the end point b of each accepted piece.
		// The depth limit of 8 allows at most 256 pieces per starting interval, and soDiem caps
		// the total at about 4096.
		void ChiaDoi(double u0, Vec2 a, double u1, Vec2 b, int sau) {
			double um = (u0 + u1) / 2;
			Vec2 m = Diem(um);
			Vec2 ab = b - a;
			double dai = ab.Length;
			// Deviation is the perpendicular distance from the midpoint to the chord. For a
			// degenerate chord, the plain distance to a is used instead.
			double lech = dai > 1e-12 ? Math.Abs(Vec2.Cross(ab, m - a)) / dai : Vec2.Distance(m, a);
			if (sau < 8 && lech > dungSai && soDiem < 4096) {
				ChiaDoi(u0, a, um, m, sau + 1);
				ChiaDoi(um, m, u1, b, sau + 1);
				return;
			}
			ThemDiem(pts, b);
			soDiem++;
		}
		List<double> nhan = new();
		// Seeds four equal parameter steps per non-empty knot span; zero-length spans from
		// repeated knots are skipped.
		for (int i = bac; i < n; i++) {
			if (nut[i + 1] <= nut[i]) {
				continue;
			}
			for (int k = 0; k < 4; k++) {
				nhan.Add(nut[i] + (nut[i + 1] - nut[i]) * k / 4.0);
			}
		}
		nhan.Add(nut[n]);
		// If every span has zero length, only the end knot is present and no points are added.
		if (nhan.Count < 2) {
			return;
		}
		Vec2 a0 = Diem(nhan[0]);
		ThemDiem(pts, a0);
		soDiem = 0;
		for (int i = 0; i + 1 < nhan.Count; i++) {
			Vec2 b = Diem(nhan[i + 1]);
			ChiaDoi(nhan[i], a0, nhan[i + 1], b, 0);
			a0 = b;
		}
	}

	/// <summary>
	/// True when the second 16-bit integer under AppChuGiai is 1. This matches the record layout
	/// that GhiChuGiaiVungTo writes.
	/// </summary>
	private static bool DocChuGiaiVungTo(global::ACadSharp.Entities.Hatch hatch) {
		if (hatch.ExtendedData == null || !hatch.ExtendedData.TryGet(AppChuGiai, out var xdata)) {
			return false;
		}
		List<int> gia = xdata.Records.OfType<ExtendedDataInteger16>().Select(r => (int)r.Value).ToList();
		return gia.Count >= 2 && gia[1] == 1;
	}

	/// <summary>
	/// Writes the flag record only when chuGiai is set. The app id is registered first, and an
	/// existing entry under that app is kept unchanged.
	/// </summary>
	private static void GhiChuGiaiVungTo(CadDocument cad, global::ACadSharp.Entities.Hatch ac, bool chuGiai) {
		if (!chuGiai) {
			return;
		}

		if (!cad.AppIds.Contains(AppChuGiai)) {
			cad.AppIds.Add(new AppId(AppChuGiai));
		}

		if (ac.ExtendedData.ContainsKey(cad.AppIds[AppChuGiai])) {
			return;
		}

		ac.ExtendedData.Add(cad.AppIds[AppChuGiai], new ExtendedData(new ExtendedDataRecord[] {
			new ExtendedDataString(DuLieuChuGiai),
			new ExtendedDataControlString(false),
			new ExtendedDataInteger16(1),
			new ExtendedDataInteger16(1),
			new ExtendedDataControlString(true)
		}));
	}

	private static void GhiTiLeChuGiaiVungTo(CadDocument cad, global::ACadSharp.Entities.Hatch ac, IEnumerable<double>? tiLe) {
		// Scales are kept only if positive and finite, then deduplicated and sorted. Their count
		// is capped so that it fits the 16-bit count record.
		List<double>? ds = tiLe?.Where(s => s > 0 && double.IsFinite(s)).Distinct().OrderBy(s => s).Take(short.MaxValue).ToList();
		if (ds == null || ds.Count == 0) {
			return;
		}
		if (!cad.AppIds.Contains(AppTiLeChuGiai)) {
			cad.AppIds.Add(new AppId(AppTiLeChuGiai));
		}

		if (ac.ExtendedData.ContainsKey(cad.AppIds[AppTiLeChuGiai])) {
			return;
		}

		// Layout: the "SCL" marker, the count, then one real per scale, which is what
		// DocTiLeChuGiaiVungTo checks.
		List<ExtendedDataRecord> ban = new() { new ExtendedDataString("SCL"), new ExtendedDataInteger16((short)ds.Count) };
		ban.AddRange(ds.Select(s => (ExtendedDataRecord)new ExtendedDataReal(s)));
		ac.ExtendedData.Add(cad.AppIds[AppTiLeChuGiai], new ExtendedData(ban));
	}

	/// <summary>
	/// A null queue means scales are not being collected, and the hatch is ignored. Without the
	/// xdata, scales stored by handle in _tiLeGocLucNhap are used instead.
	/// </summary>
	private static void DocTiLeChuGiaiVungTo(global::ACadSharp.Entities.Hatch hatch, CadHatch ve) {
		if (_tiLeChuGiaiLucNhap == null) {
			return;
		}

		if (hatch.ExtendedData == null || !hatch.ExtendedData.TryGet(AppTiLeChuGiai, out ExtendedData? xdata)) {
			if (_tiLeGocLucNhap != null && _tiLeGocLucNhap.TryGetValue(hatch.Handle, out double[]? goc) && goc.Length > 0) {
				_tiLeChuGiaiLucNhap.Add((ve, goc));
			}
			return;
		}

		List<ExtendedDataRecord> ban = xdata.Records;
		if (ban.Count < 2) {
			return;
		}

		if (ban[0] is not ExtendedDataString { Value: "SCL" } || ban[1] is not ExtendedDataInteger16 soLuong) {
			return;
		}

		// Reads at most the stated count of records after the header, and keeps only reals that
		// are positive and finite.
		double[] tiLe = ban.Skip(2).Take(soLuong.Value).OfType<ExtendedDataReal>().Select(x => x.Value).Where(s => s > 0 && double.IsFinite(s))
			.ToArray();
		if (tiLe.Length > 0) {
			_tiLeChuGiaiLucNhap.Add((ve, tiLe));
		}
	}

	/// <summary>
	/// Applies each queued scale set to its hatch by id, replacing the scales the document already
	/// holds for it.
	/// </summary>
	private static void ApTiLeChuGiaiLucNhap(ProjectDocument doc) {
		if (_tiLeChuGiaiLucNhap == null) {
			return;
		}
		foreach ((CadHatch ve, double[] tiLe) in _tiLeChuGiaiLucNhap) {
			ObjectAnnotationScaleLibrary.ReplaceScales(doc, ve.Id, tiLe);
		}
	}
}
