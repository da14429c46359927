/*
 * Builds a BlockDefinition from a KhoiDongNguon record, then works backwards from a placed
 * instance to the parameter values that would reproduce it. DungDinhNghia adds the entities and
 * then visibility, alignment, distance, lookup, polar, XY, flip and rotation parameters with their
 * actions. A piece is skipped when its points or numbers are not finite or when none of its
 * targets remain, and the reason is optionally appended to lyDoBo. Distance parameters are built
 * first so that lookup tables and flip-axis moves can find them by MaThamSo. For an instance,
 * GoiYKhoangCach, GoiYCuc and GoiYGoc propose candidate values, and DoanGiaTriLoi tries
 * combinations until the ChuKy signature of the generated shape matches. Un-rotation, an X-axis
 * mirror and a translation are layered on top, and unit-conversion helpers rescale definitions and
 * instance values by the same factor.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.IO.Dwg;

/// <summary>
/// Dựng định nghĩa khối độc lập biết tạo khối và đo giá trị khởi điểm.
/// </summary>
public static class KhoiDongNgoai
{
    /// <summary>
    /// At most this many flip parameters enter the guessing search, so flip combinations stay at
    /// 2^6 = 64 or fewer per visibility state.
    /// </summary>
    private const int TranThamSoLat = 6;
    /// <summary>
    /// Only the first three distance parameters get suggested values during the search; later ones
    /// are tried at their default only.
    /// </summary>
    private const int TranThamSoKhoangCach = 3;
    /// <summary>
    /// Cap on suggestions kept per distance parameter, and on how many measured rotation angles
    /// GoiYGoc adds after 0.
    /// </summary>
    private const int TranGoiY = 4;
    /// <summary>
    /// Tolerance below which lengths, multipliers and squared lengths are treated as zero
    /// throughout the file.
    /// </summary>
    private const double Nho = 1e-9;
    private const string TenKeoCuc = "kéo cực";
    private const string TenKeoXy = "kéo giãn";
    /// <summary>
    /// Only the first two polar parameters get suggested length;angle values during the search.
    /// </summary>
    private const int TranThamSoCuc = 2;
    /// <summary>
    /// Cap on how many length;angle suggestions GoiYCuc keeps for each polar parameter.
    /// </summary>
    private const int TranGoiYCuc = 6;
    /// <summary>
    /// Largest default copy count an array action may have; a larger count rejects the whole
    /// distance parameter with a reason.
    /// </summary>
    private const int TranBanMang = 2000;

    /// <summary>
    /// Result of KhungChuNhat: a usable axis-aligned rectangle, a frame too flat or too short to
    /// use (the action alone is dropped), or a polygon that a rectangle cannot replace (the
    /// parameter is dropped).
    /// </summary>
    private enum Khung
    {
        ChuNhat = 0,
        Rong = 1,
        KhongDienDatDuoc = 2,
    }

    /// <summary>Dựng một định nghĩa khối độc lập từ phiếu nguồn. Trả null khi không có tham số nào dựng được.</summary>
    public static BlockDefinition? DungDinhNghia(KhoiDongNguon nguon) => DungDinhNghia(nguon, null);

    /// <summary>
    /// Như DungDinhNghia(nguon) nhưng ghi vào <paramref name="lyDoBo"/> lý do từng tham số bị bỏ khi dựng.
    /// </summary>
    public static BlockDefinition? DungDinhNghia(KhoiDongNguon nguon, List<string>? lyDoBo)
    {
        // The entity objects from nguon.Vat are added to def itself, and the parameter list starts
        // empty, so the null check at the end decides whether def is returned.
        var def = new BlockDefinition { Name = nguon.Ten };
        var ma = new Dictionary<int, Guid>();                      // chỉ số trong phiếu → mã vật
        var vatTheoMa = new Dictionary<Guid, Entity>();

        // Null slots are skipped but keep their index, so every index-based reference later (state
        // sets, action targets, array copies) goes through ma, and indices of null slots drop out.
        for (int i = 0; i < nguon.Vat.Count; i++)
        {
            var v = nguon.Vat[i];
            if (v is null)
                continue;
            def.Entities.Add(v);
            ma[i] = v.Id;
            vatTheoMa[v.Id] = v;
        }

        // Trạng thái hiển thị: vật không thuộc tham số hiển thị thì hiện ở mọi trạng thái.
        if (nguon.TenHienThi is not null && nguon.TrangThai.Count > 0)
        {
            // Computed once before the loop, because every state gets the same always-visible
            // indices appended.
            var vatAnduocQuan = ma.Keys.Where(i => !nguon.VatDoHienThiQuan.Contains(i)).ToList();
            foreach (var (ten, haiDung) in nguon.TrangThai)
            {
                if (string.IsNullOrWhiteSpace(ten))
                    continue;
                // State names compare case-insensitively; a later "open" after "Open" is ignored
                // and the first keeps its list.
                if (def.VisibilityStates.Any(s => s.Name.Equals(ten, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // Indices are de-duplicated and sorted before they are mapped to ids, so
                // VisibleIds follows source order whatever order the state's set has; indices of
                // null slots are filtered out by ContainsKey.
                var visible = haiDung.Where(ma.ContainsKey)
                      .Concat(vatAnduocQuan)
                      .Distinct()
                      .OrderBy(static i => i)
                      .Select(i => ma[i])
                      .ToList();
                def.VisibilityStates.Add(new BlockVisibilityState
                {
                    Name = ten,
                    VisibleIds = visible,
                });
            }

            // The parameter is added only if some state survived, which also guarantees
            // TrangThaiLucLuu can fall back to VisibilityStates[0].
            if (def.VisibilityStates.Count > 0)
                def.Parameters.Add(new BlockParameter
                {
                    Name = nguon.TenHienThi,
                    Kind = BlockParamKind.VisibilityState,
                    DefaultValue = TrangThaiLucLuu(nguon, ma, def),
                    BasePoint = nguon.ViTriHienThi,
                    HandlePoint = nguon.ViTriHienThi,
                });
        }

        // Tham số căn: bỏ đoạn có đầu không phải số hoặc hai đầu trùng nhau.
        foreach (var (ten, a, b, vuongGoc) in nguon.CanhChinh)
        {
            // Alignment parameters carry no action; the default text only records whether the
            // alignment is perpendicular or tangent.
            if (!HuuHan(a) || !HuuHan(b) || Vec2.Distance(a, b) < Nho)
                continue;
            // A blank source name falls back to "Alignment", and TenKhongTrung adds " 2", " 3"...
            // when that name is already taken.
            def.Parameters.Add(new BlockParameter
            {
                Name = TenKhongTrung(def, string.IsNullOrWhiteSpace(ten) ? "Alignment" : ten),
                Kind = BlockParamKind.Alignment,
                DefaultValue = vuongGoc ? "Perpendicular" : "Tangent",
                BasePoint = a,
                HandlePoint = b,
            });
        }

        // Tham số khoảng cách; tên đã dựng được nhớ theo mã để bảng tra và dời trục lật tham chiếu.
        var khoangCach = new List<(KhoangCachNguon kc, string ten)>();
        // Distance parameters are built before lookup, polar, XY and flip parameters, so they take
        // the plain names in TenKhongTrung and already exist when DungBangTra resolves its
        // columns.
        foreach (var kc in nguon.KhoangCach)
        {
            var tenKc = DungKhoangCach(def, nguon, kc, ma, vatTheoMa, lyDoBo);
            if (tenKc is not null)
                khoangCach.Add((kc, tenKc));
        }

        // MaThamSo 0 means the parameter has no id; for a repeated id TryAdd keeps the first
        // parameter that was built.
        var tenTheoMa = new Dictionary<int, string>();
        foreach (var (kc, tenKc) in khoangCach)
            if (kc.MaThamSo != 0)
                tenTheoMa.TryAdd(kc.MaThamSo, tenKc);

        // Bảng tra chỉ đặt giá trị cho tham số khoảng cách đã dựng ở trên.
        foreach (var bt in nguon.BangTra)
            DungBangTra(def, bt, tenTheoMa, lyDoBo);

        // The names returned by DungCuc and DungXy are not kept; nothing later refers to polar or
        // XY parameters by id.
        foreach (var cc in nguon.Cuc)
            DungCuc(def, nguon, cc, ma, vatTheoMa, lyDoBo);

        foreach (var x in nguon.Xy)
            DungXy(def, nguon, x, ma, vatTheoMa, lyDoBo);

        var tenLatTheoMa = new Dictionary<int, string>();
        foreach (var lat in nguon.Lat)
        {
            // A flip with a zero-length axis is skipped without a reason, and nothing is
            // registered for its MaThamSo.
            if (Vec2.Distance(lat.A, lat.B) < Nho)
                continue;
            var ten = TenKhongTrung(def, string.IsNullOrWhiteSpace(lat.Ten) ? "Lật" : lat.Ten);
            // The flip name is recorded by id so distance actions further down can move this
            // flip's axis.
            if (lat.MaThamSo != 0)
                tenLatTheoMa.TryAdd(lat.MaThamSo, ten);
            // Default "0" is the unflipped state; DoanGiaTriLoi writes "1" for a flipped bit.
            def.Parameters.Add(new BlockParameter
            {
                Name = ten,
                Kind = BlockParamKind.Flip,
                DefaultValue = "0",
                BasePoint = lat.A,
                HandlePoint = lat.B,
            });
            // The mirror action is kept even when none of its indices map to an entity, leaving an
            // empty target list.
            def.Actions.Add(new BlockAction
            {
                ParameterName = ten,
                Kind = BlockActionKind.Mirror,
                TargetIds = lat.ChiSoVat.Where(ma.ContainsKey).Select(i => ma[i]).Distinct().ToList(),
            });
        }

        // Rotate actions are held in this list instead of being added to def.Actions straight
        // away.
        var hanhDongXoayDayDu = new List<BlockAction>();
        foreach (var xin in nguon.Xoay)
        {
            if (!HuuHan(xin.A) || !HuuHan(xin.B) || Vec2.Distance(xin.A, xin.B) < Nho)
                continue;
            // Unlike flips, a rotation with no surviving targets is dropped entirely, parameter
            // included.
            var benGiu = xin.ChiSoVat.Where(ma.ContainsKey).Select(i => ma[i]).Distinct().ToList();
            if (benGiu.Count == 0)
                continue;
            // Blank names become "Xoay" before being made unique.
            var ten = TenKhongTrung(def, string.IsNullOrWhiteSpace(xin.Ten) ? "Xoay" : xin.Ten);
            def.Parameters.Add(new BlockParameter
            {
                Name = ten,
                Kind = BlockParamKind.Rotation,
                DefaultValue = "0",
                BasePoint = xin.A,
                HandlePoint = xin.B,
            });
            hanhDongXoayDayDu.Add(new BlockAction
            {
                ParameterName = ten,
                Kind = BlockActionKind.Rotate,
                TargetIds = benGiu,
            });
        }

        // Tham số khoảng cách dời trục của tham số lật đã dựng.
        foreach (var (kc, tenKc) in khoangCach)
        {
            // A flip-axis move is only built when the flip it refers to by MaLat was built above;
            // otherwise it is skipped silently.
            foreach (var lat in kc.DoiTruc)
            {
                if (!tenLatTheoMa.TryGetValue(lat.MaLat, out var tenTs))
                    continue;
                // Uses the full A–B distance, which DungKhoangCach already required to be above
                // Nho, so this guard only protects the division below.
                var chieuDo = Vec2.Distance(kc.A, kc.B);
                if (chieuDo <= Nho)
                    continue;
                // buoc is the share of the distance change that the axis follows. Measured from
                // the middle, it is -0.5 or +0.5 depending on which end is followed. Otherwise it
                // is 0 for the base end and 1 for the handle end.
                var buoc = kc.DoTuGiua
                    ? (lat.TheoDiemDau ? -0.5 : 0.5)
                    : (lat.TheoDiemDau ? 0.0 : 1.0);
                // Example: DoTuGiua false, TheoDiemDau false, HeSo 2 gives heSo 2 × 1 = 2. With
                // TheoDiemDau true the result is 0 and the move is skipped as doing nothing.
                var heSo = lat.HeSo * buoc;
                if (!double.IsFinite(heSo)
                    || !double.IsFinite(lat.GocLech)
                    || Math.Abs(heSo) < Nho)
                    continue;
                // The move belongs to the distance parameter but names the flip in
                // MovesFlipAxisOf. Its direction is the unit A→B vector rotated by GocLech in
                // radians through Xoay.
                def.Actions.Add(new BlockAction
                {
                    ParameterName = tenKc,
                    Kind = BlockActionKind.Move,
                    Direction = Xoay((kc.B - kc.A) * (1 / chieuDo), lat.GocLech),
                    DistanceMultiplier = heSo,
                    MovesFlipAxisOf = tenTs,
                });
            }
        }

        // Hành động xoay đứng sau mọi hành động khác.
        def.Actions.AddRange(hanhDongXoayDayDu);
        // A definition with entities but no parameter of any kind gives null, which DungTuBanThe
        // also treats as failure.
        return def.Parameters.Count > 0 ? def : null;
    }

    /// <summary>
    /// Dựng tham số cực cùng các hành động của nó. Trả tên tham số, hoặc null khi bị bỏ.
    /// </summary>
    private static string? DungCuc(BlockDefinition def, KhoiDongNguon nguon, CucNguon c, Dictionary<int, Guid> ma,
        Dictionary<Guid, Entity> vatTheoMa, List<string>? lyDoBo)
    {
        // Local helper that appends "source name / parameter name: reason" when a list was given
        // and returns null, so the caller can write return BoQua(...).
        string? BoQua(string lyDo)
        {
            lyDoBo?.Add($"{nguon.Ten} / {(string.IsNullOrWhiteSpace(c.Ten) ? "kéo cực" : c.Ten)}: {lyDo}");
            return null;
        }

        // Non-finite or coincident endpoints drop the polar parameter without recording a reason.
        if (!HuuHan(c.A) || !HuuHan(c.B))
            return null;
        var truc = c.B - c.A;
        var truong = truc.Length;
        if (truong <= Nho || !double.IsFinite(truong))
            return null;

        // The unique name is chosen before the actions are checked. The parameter is added only at
        // the end, so a dropped parameter leaves neither name nor actions in def.
        var ten = TenKhongTrung(def, string.IsNullOrWhiteSpace(c.Ten) ? "Cực" : c.Ten);

        var hanhDong = new List<BlockAction>();
        foreach (var kc in c.HanhDong)
        {
            // One unreadable action discards the whole polar parameter, not just that action.
            if (!double.IsFinite(kc.HeSo) || !double.IsFinite(kc.GocLech))
                return BoQua("dữ liệu tham số đọc không trọn");
            var keo = kc.ChiSoKeo.Where(ma.ContainsKey).Select(i => ma[i]).Distinct().ToList();
            // An entity listed for both stretching and rotating stays only in the stretch list, so
            // no entity is both moved and rotated by the same action.
            var xoay = kc.ChiSoXoay.Where(ma.ContainsKey).Select(i => ma[i]).Distinct()
                .Where(id => !keo.Contains(id)).ToList();
            // Hành động không còn vật nào thì bỏ.
            if (keo.Count == 0 && xoay.Count == 0)
                continue;

            var hd = new BlockAction
            {
                ParameterName = ten,
                Kind = BlockActionKind.Polar,
                TargetIds = keo,
                RotateIds = xoay,
                DistanceMultiplier = kc.HeSo,
                AngleOffset = kc.GocLech,
            };
            // Only actions with stretch targets need a frame; rotate-only actions keep default
            // frame corners.
            if (keo.Count > 0)
            {
                // The null-forgiving operator is safe in practice because every id in keo came
                // from ma, and vatTheoMa holds an entry for each of those ids.
                var khung = KhungChuNhat(kc.Khung, keo.Select(vatTheoMa.GetValueOrDefault)!, out var khMin, out var khMax);
                // Khung rỗng thì bỏ hành động.
                if (khung == Khung.Rong)
                    continue;
                // A polygon frame that a rectangle cannot stand in for rejects the whole polar
                // parameter with a reason.
                if (khung == Khung.KhongDienDatDuoc)
                    return BoQua("còn lái hành động kéo cực mà ZalleTia chưa dựng");
                hd.FrameMin = khMin;
                hd.FrameMax = khMax;
            }
            hanhDong.Add(hd);
        }

        // When every action was dropped, the parameter is dropped too, without a reason.
        if (hanhDong.Count == 0)
            return null;

        // The length is written through So and read back, so the limits below are compared with
        // exactly the text stored in DefaultValue. Example: 10.00000049 is written "10", and
        // daiHien is 10.
        var dodai = So(truong);
        var daiHien = double.Parse(dodai, CultureInfo.InvariantCulture);
        // Angle in degrees from Atan2, in (-180, 180]. Example: A (0,0), B (0,-5) gives -90 and a
        // default of "5;-90".
        var gocHien = Math.Atan2(truc.Y, truc.X) * 180.0 / Math.PI;

        // Min is kept only when it is positive and not above the length by more than 1e-6, then
        // clamped to the length. Example with length 10: Min 3 stays 3 and Min 12 becomes 0. Max
        // follows the same rule from above, raising values just under the length to it.
        var min = double.IsFinite(c.Min) && c.Min > 0 && c.Min <= daiHien + 1e-6 ? Math.Min(c.Min, daiHien) : 0;
        var max = double.IsFinite(c.Max) && c.Max > 0 && c.Max >= daiHien - 1e-6 ? Math.Max(c.Max, daiHien) : 0;
        // Miền góc chỉ giữ khi hữu hạn, chưa đủ một vòng và không cùng bằng không.
        var coMienGoc = double.IsFinite(c.GocMin) && double.IsFinite(c.GocMax)
            && Math.Abs(c.GocMax - c.GocMin) < 359.999999
            && (c.GocMin != 0 || c.GocMax != 0);
        // In the stored parameter, 0 for a limit, increment or angle bound stands for no
        // constraint; the actions are appended after the parameter.
        def.Parameters.Add(new BlockParameter
        {
            Name = ten,
            Kind = BlockParamKind.Polar,
            DefaultValue = dodai + ";" + So(gocHien),
            BasePoint = c.A,
            HandlePoint = c.B,
            MinValue = min,
            MaxValue = max,
            ValueIncrement = double.IsFinite(c.Buoc) && c.Buoc > 0 ? c.Buoc : 0,
            MinAngle = coMienGoc ? c.GocMin : 0,
            MaxAngle = coMienGoc ? c.GocMax : 0,
            AngleIncrement = double.IsFinite(c.BuocGoc) && c.BuocGoc > 0 ? c.BuocGoc : 0,
        });
        def.Actions.AddRange(hanhDong);
        return ten;
    }

    /// <summary>
    /// Dựng một tham số kéo giãn hai chiều cùng các hành động của nó.
    /// </summary>
    private static string? DungXy(BlockDefinition def, KhoiDongNguon nguon, XyNguon x, Dictionary<int, Guid> ma,
        Dictionary<Guid, Entity> vatTheoMa, List<string>? lyDoBo)
    {
        // Same reporting helper as in DungCuc, with "XY" as the fallback name.
        string? BoQua(string lyDo)
        {
            lyDoBo?.Add($"{nguon.Ten} / {(string.IsNullOrWhiteSpace(x.Ten) ? "XY" : x.Ten)}: {lyDo}");
            return null;
        }

        // Non-finite corners drop the parameter without a reason.
        if (!HuuHan(x.A) || !HuuHan(x.B))
            return null;
        // Width and height are absolute, so the defaults are positive whichever corner B is. Only
        // one of them needs to be nonzero: A (0,0), B (5,0) passes with height 0.
        var dx = Math.Abs(x.B.X - x.A.X);
        var dy = Math.Abs(x.B.Y - x.A.Y);
        if (!double.IsFinite(dx) || !double.IsFinite(dy) || (dx < Nho && dy < Nho))
            return null;

        var ten = TenKhongTrung(def, string.IsNullOrWhiteSpace(x.Ten) ? "XY" : x.Ten);

        var hanhDong = new List<BlockAction>();
        foreach (var kc in x.HanhDong)
        {
            // HeSo and GocCo are checked with the Vec2 overload, so both are per-axis vectors
            // here.
            if (!HuuHan(kc.HeSo) || !HuuHan(kc.GocCo))
                return BoQua("dữ liệu tham số đọc không trọn");
            // Actions whose indices all map to null slots are skipped alone.
            var vat = kc.ChiSoVat.Where(ma.ContainsKey).Select(i => ma[i]).Distinct().ToList();
            if (vat.Count == 0)
                continue;
            // Scale actions bypass the multiplier and frame checks; the scale base is GocCo taken
            // as an offset from A.
            if (kc.Kieu == BlockActionKind.Scale)
            {
                hanhDong.Add(new BlockAction
                {
                    ParameterName = ten,
                    Kind = BlockActionKind.Scale,
                    TargetIds = vat,
                    ScaleBase = x.A + kc.GocCo,
                });
                continue;
            }
            // Any kind other than Scale, Stretch or Move rejects the whole XY parameter with a
            // reason naming the kind.
            if (kc.Kieu is not (BlockActionKind.Stretch or BlockActionKind.Move))
            {
                // Kiểu hành động khác chưa dựng được trên tham số kéo giãn.
                return BoQua($"còn lái hành động {kc.Kieu} mà ZalleTia chưa dựng");
            }
            // Hệ số bằng không trên cả hai trục thì hành động không dịch gì.
            if (Math.Abs(kc.HeSo.X) < Nho && Math.Abs(kc.HeSo.Y) < Nho)
                continue;

            // A multiplier of (1,1) within Nho is stored as null, and any other value is kept.
            // Example: (1,1) gives null, (0.5,1) is kept.
            var hd = new BlockAction
            {
                ParameterName = ten,
                Kind = kc.Kieu,
                TargetIds = vat,
                XyMultiplier = Math.Abs(kc.HeSo.X - 1) < Nho && Math.Abs(kc.HeSo.Y - 1) < Nho ? null : kc.HeSo,
            };
            // Move actions need no frame; only Stretch goes through KhungChuNhat.
            if (kc.Kieu == BlockActionKind.Stretch)
            {
                // As in DungCuc, every id in vat maps to an entity, so the null-forgiving operator
                // holds.
                var khung = KhungChuNhat(kc.Khung, vat.Select(vatTheoMa.GetValueOrDefault)!, out var khMin, out var khMax);
                if (khung == Khung.Rong)
                    continue;
                if (khung == Khung.KhongDienDatDuoc)
                    return BoQua("còn lái hành động kéo giãn mà ZalleTia chưa dựng");
                hd.FrameMin = khMin;
                hd.FrameMax = khMax;
            }
            hanhDong.Add(hd);
        }

        // No surviving action means no XY parameter.
        if (hanhDong.Count == 0)
            return null;

        // Width and height are rounded through So and parsed back so the range checks use the
        // stored values. The default text itself is written with KhoiDongKho.GhiSoDay, separated
        // by ';'.
        var dai = double.Parse(So(dx), CultureInfo.InvariantCulture);
        var cao = double.Parse(So(dy), CultureInfo.InvariantCulture);
        def.Parameters.Add(new BlockParameter
        {
            Name = ten,
            Kind = BlockParamKind.XY,
            DefaultValue = GalbeLix.Core.Commands.KhoiDongKho.GhiSoDay(dai) + ";" + GalbeLix.Core.Commands.KhoiDongKho.GhiSoDay(cao),
            BasePoint = x.A,
            HandlePoint = x.B,
            MinValue = SanPhamVi(x.Min, dai),
            MaxValue = TranPhamVi(x.Max, dai),
            ValueIncrement = double.IsFinite(x.Buoc) && x.Buoc > 0 ? x.Buoc : 0,
            VerticalMin = SanPhamVi(x.MinDoc, cao),
            VerticalMax = TranPhamVi(x.MaxDoc, cao),
            VerticalIncrement = double.IsFinite(x.BuocDoc) && x.BuocDoc > 0 ? x.BuocDoc : 0,
        });
        def.Actions.AddRange(hanhDong);
        return ten;
    }

    /// <summary>
    /// Lower-limit rule shared by both axes of the XY parameter: keep p when it is positive and at
    /// most mac + 1e-6, clamped to mac; otherwise 0. Example with mac 5: p 4 gives 4, p 5.0000005
    /// gives 5, p 6 gives 0.
    /// </summary>
    private static double SanPhamVi(double p, double mac)
        => double.IsFinite(p) && p > 0 && p <= mac + 1e-6 ? Math.Min(p, mac) : 0;

    /// <summary>
    /// Upper-limit counterpart: keep y when it is positive and at least mac - 1e-6, raised to mac;
    /// otherwise 0. Example with mac 5: y 8 gives 8, y 4.9999995 gives 5, y 3 gives 0.
    /// </summary>
    private static double TranPhamVi(double y, double mac)
        => double.IsFinite(y) && y > 0 && y >= mac - 1e-6 ? Math.Max(y, mac) : 0;

    /// <summary>Một tham số khoảng cách cùng các hành động của nó. Trả tên tham số, hoặc null khi bị bỏ.</summary>
    private static string? DungKhoangCach(BlockDefinition def, KhoiDongNguon nguon, KhoangCachNguon kc,
        Dictionary<int, Guid> ma, Dictionary<Guid, Entity> vatTheoMa, List<string>? lyDoBo)
    {
        // Reporting helper; several failure paths below return null directly instead and record
        // nothing.
        string? BoQua(string lyDo)
        {
            lyDoBo?.Add($"{nguon.Ten} / {(string.IsNullOrWhiteSpace(kc.Ten) ? "Khoảng cách" : kc.Ten)}: {lyDo}");
            return null;
        }

        // Non-finite or coincident ends drop the parameter without a reason.
        if (!HuuHan(kc.A) || !HuuHan(kc.B))
            return null;
        var chieuDo = Vec2.Distance(kc.A, kc.B);
        if (chieuDo <= Nho || !double.IsFinite(chieuDo))
            return null;
        // Unit vector from A to B. Move and Stretch actions without their own direction use it,
        // rotated by GocLech.
        var huong = (kc.B - kc.A) * (1.0 / chieuDo);

        var nhan = string.IsNullOrWhiteSpace(kc.Ten) ? "Khoảng cách" : kc.Ten;
        // Unique name is chosen before any action is checked; nothing is added to def until the
        // end.
        var ten = TenKhongTrung(def, nhan);

        var hanhDong = new List<BlockAction>();
        foreach (var k in kc.HanhDong)
        {
            // Arrays are built against the parameter's length and direction and receive the
            // parameter name afterwards.
            if (k.Kieu == BlockActionKind.Array)
            {
                // Mảng dựng được thì gắn vào tham số; không dựng được mà có lý do thì bỏ cả tham số.
                var mang = DungMang(nguon, kc, k, chieuDo, huong, ma, vatTheoMa, out var lyDoMang);
                // Null with no reason means none of the array's source indices mapped to an
                // entity; only that action is skipped.
                if (mang is null)
                {
                    if (lyDoMang is null)
                        continue;
                    return BoQua(lyDoMang);
                }
                mang.ParameterName = ten;
                hanhDong.Add(mang);
                continue;
            }

            if (k.Kieu == BlockActionKind.Scale)
            {
                // Gốc phóng to không phải số thì bỏ cả tham số.
                if (!HuuHan(k.GocCo))
                    return null;
                // A scale with no surviving targets is dropped alone and leaves the parameter
                // intact.
                var vat = k.ChiSoVat.Where(ma.ContainsKey).Select(i => ma[i]).Distinct().ToList();
                if (vat.Count > 0)
                    hanhDong.Add(new BlockAction
                    {
                        ParameterName = ten,
                        Kind = BlockActionKind.Scale,
                        TargetIds = vat,
                        ScaleBase = kc.A + k.GocCo,
                    });
                continue;
            }

            // Any other action kind drops the whole distance parameter, and no reason is recorded.
            if (k.Kieu is not (BlockActionKind.Stretch or BlockActionKind.Move))
                return null;
            // Same step rule as for flip-axis moves: ±0.5 when measured from the middle, else 0
            // for the base end and 1 for the handle end.
            var buoc = kc.DoTuGiua
                ? (k.TheoDiemDau ? -0.5 : 0.5)
                : (k.TheoDiemDau ? 0.0 : 1.0);
            // With its own direction HuongRieng, HeSoRieng is used unchanged; otherwise HeSo is
            // scaled by buoc. Example: DoTuGiua true, TheoDiemDau true, HeSo 1 gives -0.5, so the
            // targets move half the change against the direction.
            var heSoDieu = k.HuongRieng is not null ? k.HeSoRieng : k.HeSo * buoc;
            if (!double.IsFinite(heSoDieu) || !double.IsFinite(k.GocLech))
                return null;
            // An own direction must be finite and non-zero, or the whole parameter is dropped.
            if (k.HuongRieng is Vec2 maHuong)
            {
                if (!HuuHan(maHuong) || maHuong.Length < Nho)
                    return null;
            }
            // A zero multiplier moves nothing, for example an action on the base end when not
            // measured from the middle. It is skipped before its targets are even looked at.
            if (Math.Abs(heSoDieu) < Nho)
                continue;
            var vatDay = k.ChiSoVat.Where(ma.ContainsKey).Select(i => ma[i]).Distinct().ToList();
            if (vatDay.Count == 0)
                continue;
            // Direction is the normalized own direction when one is given, otherwise the parameter
            // direction rotated by GocLech.
            var hd = new BlockAction
            {
                ParameterName = ten,
                Kind = k.Kieu,
                TargetIds = vatDay,
                Direction = k.HuongRieng?.Normalized() ?? Xoay(huong, k.GocLech),
                DistanceMultiplier = heSoDieu,
            };
            // Only Stretch needs a frame; an empty frame skips the action alone.
            if (k.Kieu == BlockActionKind.Stretch)
            {
                var khung = KhungChuNhat(k.Khung, vatDay.Select(vatTheoMa.GetValueOrDefault)!, out var khMin, out var khMax);
                if (khung == Khung.Rong)
                    continue;
                // A polygon frame a rectangle cannot replace drops the parameter here without
                // adding to lyDoBo.
                if (khung == Khung.KhongDienDatDuoc)
                    return null;
                hd.FrameMin = khMin;
                hd.FrameMax = khMax;
            }
            hanhDong.Add(hd);
        }
        if (hanhDong.Count == 0)
            return null;

        // Default value is the A–B length rounded to six decimals. It is parsed back so the limit
        // checks use that exact value, with the same clamping as the polar length.
        var dodai = So(chieuDo);
        var d = double.Parse(dodai, CultureInfo.InvariantCulture);
        // Giới hạn chỉ nhận khi bao được giá trị mặc định.
        var min = double.IsFinite(kc.Min) && kc.Min > 0 && kc.Min <= d + 1e-6 ? Math.Min(kc.Min, d) : 0;
        var max = double.IsFinite(kc.Max) && kc.Max > 0 && kc.Max >= d - 1e-6 ? Math.Max(kc.Max, d) : 0;
        // DoTuGiua is copied onto the parameter together with the base and handle points.
        def.Parameters.Add(new BlockParameter
        {
            Name = ten,
            Kind = BlockParamKind.Distance,
            DefaultValue = dodai,
            BasePoint = kc.A,
            HandlePoint = kc.B,
            MinValue = min,
            MaxValue = max,
            ValueIncrement = double.IsFinite(kc.Buoc) && kc.Buoc > 0 ? kc.Buoc : 0,
            DoTuGiua = kc.DoTuGiua,
        });
        def.Actions.AddRange(hanhDong);
        return ten;
    }

    /// <summary>
    /// ZalleTia giữ các bản nhân sẵn của một mảng như vật riêng; hành động mảng chỉ dựng khi tìm đủ bản nhân sẵn
    /// cho mọi bước mặc định. Trả null kèm lý do khi không dựng được.
    /// </summary>
    private static BlockAction? DungMang(KhoiDongNguon nguon, KhoangCachNguon kc, KeoNguon k, double dai, Vec2 huong,
        Dictionary<int, Guid> ma, Dictionary<Guid, Entity> vatTheoMa, out string? lyDo)
    {
        // lyDo stays null on the one path where the caller should just skip this array.
        lyDo = null;
        // Arrays on parameters measured from the middle are refused with a reason, which makes the
        // caller drop the whole parameter.
        if (kc.DoTuGiua)
        {
            lyDo = "mảng theo tham số đo từ giữa (chưa đo được trên bản tham chiếu)";
            return null;
        }
        // Column spacing must be a finite value above Nho.
        if (k.KhoangCot <= Nho || !double.IsFinite(k.KhoangCot))
        {
            lyDo = "mảng có khoảng cách giữa các bản không dương";
            return null;
        }
        // goc holds source indices, not ids, sorted so that copies are matched in a stable order.
        var goc = k.ChiSoVat.Where(ma.ContainsKey).Distinct().OrderBy(static i => i).ToList();
        // No mapped source entity returns null with lyDo still null, which DungKhoangCach treats
        // as skipping this action only.
        if (goc.Count == 0)
            return null;
        // Copy count is the floor of length over spacing, with Nho absorbing rounding. Example:
        // length 10 and spacing 2.5 give 4, meaning the sources plus pre-made copies for steps 1
        // to 3.
        var soBan = Math.Floor(dai / k.KhoangCot + Nho);
        // Non-finite counts, for example from an infinite length, are reported under the same
        // message as counts above the cap.
        if (!double.IsFinite(soBan) || soBan > TranBanMang)
        {
            lyDo = $"mảng mặc định quá {TranBanMang} bản";
            return null;
        }

        // Vật đã thuộc hành động khác không được nhận làm bản nhân sẵn.
        var banKhac = new HashSet<int>();
        // Collects every index used by other distance actions, flips and rotations. The comparison
        // is by reference, so only this exact action's own list is left out.
        foreach (var kcKhac in nguon.KhoangCach)
            foreach (var keo in kcKhac.HanhDong)
                if (!ReferenceEquals(keo, k))
                    banKhac.UnionWith(keo.ChiSoVat);
        foreach (var lat in nguon.Lat)
            banKhac.UnionWith(lat.ChiSoVat);
        foreach (var xoay in nguon.Xoay)
            banKhac.UnionWith(xoay.ChiSoVat);

        // Groups every non-source entity by layer and shape key, so a shifted clone can be matched
        // against existing entities with one lookup.
        var theoKhoa = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        // ma only holds non-null slots, so each grouped entity exists.
        foreach (var (i, id) in ma)
        {
            if (goc.Contains(i))
                continue;
            var khoa = KhoaVat(vatTheoMa[id]);
            if (!theoKhoa.TryGetValue(khoa, out var ds))
                theoKhoa[khoa] = ds = new List<int>();
            ds.Add(i);
        }

        var daNhan = new HashSet<int>();
        // For each step n from 1 to soBan - 1, every source entity must have a pre-made copy
        // shifted by n spacings along the parameter direction.
        for (int n = 1; n < soBan; n++)
        {
            foreach (var i in goc)
            {
                // The clone is moved, never the source entity.
                var ban = vatTheoMa[ma[i]].CloneEntity();
                var doi = huong * (n * k.KhoangCot);
                ban.Transform(p => p + doi);
                // Takes the first unclaimed candidate in the order ma was enumerated. The cast to
                // int? makes FirstOrDefault give null instead of index 0 when every candidate is
                // already claimed.
                int? thay = theoKhoa.TryGetValue(KhoaVat(ban), out var ungVien)
                    ? ungVien.Where(x => !daNhan.Contains(x)).Cast<int?>().FirstOrDefault()
                    : null;
                // A missing copy for any step rejects the array with a reason, so the whole
                // distance parameter is dropped.
                if (thay is not int t)
                {
                    lyDo = $"mảng: định nghĩa thiếu bản nhân sẵn thứ {n} — hình mặc định của tệp khác cách ZalleTia hiểu mảng";
                    return null;
                }
                // A copy that another action also drives cannot serve as an array copy.
                if (banKhac.Contains(t))
                {
                    lyDo = "mảng: bản nhân sẵn còn nằm trong hành động khác";
                    return null;
                }
                // The copy must share the source's visibility: both or neither in
                // VatDoHienThiQuan, and within each state both or neither listed.
                if (nguon.VatDoHienThiQuan.Contains(i) != nguon.VatDoHienThiQuan.Contains(t)
                    || nguon.TrangThai.Any(s => s.Item2.Contains(i) != s.Item2.Contains(t)))
                {
                    lyDo = "mảng: bản nhân sẵn hiện ở trạng thái khác vật gốc";
                    return null;
                }
                // Claiming the index stops a later step or source from matching the same copy.
                daNhan.Add(t);
            }
        }

        // ParameterName is left unset because DungKhoangCach assigns it. Copy ids are listed in
        // index order.
        return new BlockAction
        {
            Kind = BlockActionKind.Array,
            TargetIds = goc.Select(i => ma[i]).ToList(),
            ColumnSize = k.KhoangCot,
            BanNhanSan = daNhan.OrderBy(j => j).Select(j => ma[j]).ToList(),
        };
    }

    /// <summary>
    /// Layer id joined to the single ChuKy key of the entity alone, so a copy must match in layer,
    /// type, block name and snap points rounded to one decimal.
    /// </summary>
    private static string KhoaVat(Entity e)
        => e.LayerId.ToString() + "#" + ChuKy(new[] { e }).Keys.Single();

    // =================== Tham số bảng tra ===================

    private static void DungBangTra(BlockDefinition def, BangTraNguon bt,
        Dictionary<int, string> tenTheoMa, List<string>? lyDoBo)
    {
        // A blank table name falls back to "Bảng tra" for both the messages and the parameter
        // name.
        string tenHien = string.IsNullOrWhiteSpace(bt.Ten) ? "Bảng tra" : bt.Ten;
        // Messages use def.Name, which DungDinhNghia set from nguon.Ten.
        void Bo(string lyDo) => lyDoBo?.Add($"{def.Name} / {tenHien}: {lyDo}");

        // Labels are trimmed and null becomes empty, so the check below treats whitespace-only
        // labels as missing.
        var nhan = bt.Nhan.Select(s => (s ?? "").Trim()).ToList();
        if (nhan.Count == 0)
        {
            Bo("bảng tra không có hàng nào");
            return;
        }
        if (bt.Cot.Count == 0)
        {
            Bo("bảng tra không đặt giá trị cho tham số nào");
            return;
        }
        // Nhãn hàng phải có, không trùng nhau và không trùng nhãn dành riêng.
        if (nhan.Any(string.IsNullOrEmpty))
        {
            Bo("có hàng không có nhãn");
            return;
        }
        // "(tuỳ chỉnh)" is the value written when no row matches, so a row carrying that label
        // would be ambiguous.
        if (nhan.Any(n => n.Equals("(tuỳ chỉnh)", StringComparison.OrdinalIgnoreCase)))
        {
            Bo("có hàng mang đúng nhãn dành riêng '(tuỳ chỉnh)'");
            return;
        }
        // The duplicate check ignores case, so "Small" and "small" clash.
        if (nhan.Distinct(StringComparer.OrdinalIgnoreCase).Count() != nhan.Count)
        {
            Bo("hai hàng cùng nhãn");
            return;
        }

        // Cột phải nhìn vào tham số khoảng cách đang dựng và có đủ một giá trị mỗi hàng.
        var cot = new List<(BlockParameter ts, double[] gia)>();
        // Each column carries a parameter id, the property it sets and one text per row; only
        // "UpdatedDistance" columns are accepted, and any other rejects the table.
        foreach (var (ma, ten, chu) in bt.Cot)
        {
            if (!string.Equals(ten, "UpdatedDistance", StringComparison.Ordinal))
            {
                Bo($"cột đặt '{ten}' — ZalleTia mới dựng cột đặt khoảng cách");
                return;
            }
            // The id is resolved through tenTheoMa to a distance parameter built above. A column
            // for a distance parameter that was dropped therefore rejects the whole table.
            var ts = tenTheoMa.TryGetValue(ma, out var tenTs) ? def.Parameters.FirstOrDefault(p => p.Kind == BlockParamKind.Distance && p.Name == tenTs) : null;
            if (ts is null)
            {
                Bo("đặt giá trị cho một tham số ZalleTia chưa dựng được");
                return;
            }
            // Parameters compare by reference, so two columns with ids that resolve to the same
            // parameter clash.
            if (cot.Any(c => c.ts == ts))
            {
                Bo("hai cột cùng đặt một tham số");
                return;
            }
            // Every column needs exactly one value per label.
            if (chu.Count != nhan.Count)
            {
                Bo("cột giá trị lệch số hàng");
                return;
            }
            // Values use invariant parsing; any unreadable or non-finite cell rejects the table.
            var gia = new double[chu.Count];
            for (int i = 0; i < chu.Count; i++)
                if (!TryDocSo(chu[i], out gia[i]))
                {
                    Bo($"giá trị '{chu[i]}' không đọc được thành số");
                    return;
                }
            cot.Add((ts, gia));
        }

        // Hàng chọn mặc định là hàng mà mọi tham số bị đặt đều đang giữ giá trị khởi điểm của khối.
        // Không hàng nào khớp thì hàng chọn là tuỳ chỉnh.
        string @default = "(tuỳ chỉnh)";
        // Stops at the first row where every column's value matches the parameter's default within
        // GanBang. Example: defaults 10 and 20 match a row holding 10.0000001 and 20.
        for (int i = 0; i < nhan.Count && @default == "(tuỳ chỉnh)"; i++)
            if (cot.All(c => TryDocSo(c.ts.DefaultValue, out var hien) && GanBang(hien, c.gia[i])))
                @default = nhan[i];

        // Row values are rewritten through So, keyed by the parameter names the columns resolved
        // to.
        var hang = new List<BlockLookupRow>();
        for (int i = 0; i < nhan.Count; i++)
        {
            var row = new BlockLookupRow { Label = nhan[i] };
            foreach (var (ts, gia) in cot)
                row.Values[ts.Name] = So(gia[i]);
            hang.Add(row);
        }

        // The name is made unique after the distance parameters exist, so a clash gets a suffix
        // such as " 2". Base and handle both sit at the table position.
        def.Parameters.Add(new BlockParameter
        {
            Name = TenKhongTrung(def, tenHien),
            Kind = BlockParamKind.Lookup,
            DefaultValue = @default,
            BasePoint = bt.ViTri,
            HandlePoint = bt.ViTri,
            LookupRows = hang,
        });
    }

    /// <summary>
    /// Relative tolerance of 1e-6 with a floor of 1 on the scale: near zero it acts as an absolute
    /// 1e-6, and at 5000 it allows 0.005.
    /// </summary>
    private static bool GanBang(double a, double b)
        => Math.Abs(a - b) <= 1e-6 * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));

    /// <summary>
    /// Đặt giá trị mỗi tham số bảng tra thành nhãn của hàng đầu tiên mà mọi giá trị đều khớp với <paramref name="gia"/>;
    /// không hàng nào khớp thì đặt "(tuỳ chỉnh)".
    /// </summary>
    public static void GanNhanBangTra(BlockDefinition def, Dictionary<string, string> gia)
    {
        // Only lookup parameters with at least one row are considered; each gets its label written
        // into gia.
        foreach (var ts in def.Parameters.Where(p => p.Kind == BlockParamKind.Lookup && p.LookupRows is { Count: > 0 }).ToList())
        {
            var @default = "(tuỳ chỉnh)";
            // Rows with no values never match; rows are tried in table order, and the first full
            // match wins.
            foreach (var row in ts.LookupRows!)
                if (row.Values.Count > 0 && row.Values.All(kv => KhopGiaTri(def, gia, kv.Key, kv.Value)))
                {
                    @default = row.Label;
                    break;
                }
            // The label replaces any value gia already held for this lookup parameter.
            gia[ts.Name] = @default;
        }
    }

    private static bool KhopGiaTri(BlockDefinition def, Dictionary<string, string> gia, string ten, string giaTriHang)
    {
        // Case-insensitive name lookup; a row naming a parameter the definition lacks fails to
        // match.
        var ts = def.Parameters.FirstOrDefault(p => string.Equals(p.Name, ten, StringComparison.OrdinalIgnoreCase));
        if (ts is null)
            return false;
        // An absent key gives a default KeyValuePair whose Value is null, so the parameter's own
        // default is used instead.
        var hien = gia.FirstOrDefault(kv => string.Equals(kv.Key, ten, StringComparison.OrdinalIgnoreCase)).Value
            ?? ts.DefaultValue;
        // Two numbers compare with GanBang; if either side is not a number, the trimmed texts
        // compare case-insensitively.
        return TryDocSo(hien, out var a) && TryDocSo(giaTriHang, out var b)
            ? GanBang(a, b) : string.Equals(hien?.Trim(), giaTriHang?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    // =================== Khung hành động ===================

    private static Khung KhungChuNhat(List<Vec2> dinh, IEnumerable<Entity> vat, out Vec2 min, out Vec2 max)
    {
        // Outputs are default unless a rectangle is found, which is why callers only read them for
        // ChuNhat.
        min = max = default;
        // Fewer than two vertices means no frame, so the action is skipped.
        if (dinh.Count < 2)
            return Khung.Rong;
        // A non-finite vertex counts as unrepresentable, not as empty.
        if (dinh.Any(p => !HuuHan(p)))
            return Khung.KhongDienDatDuoc;
        // Bounding box of the vertices.
        min = new Vec2(dinh.Min(p => p.X), dinh.Min(p => p.Y));
        max = new Vec2(dinh.Max(p => p.X), dinh.Max(p => p.Y));
        // A frame flat in either axis is empty; for example vertices (0,0) and (5,0).
        if (max.X - min.X < Nho || max.Y - min.Y < Nho)
            return Khung.Rong;
        // Hai đỉnh là hai góc đối của hình chữ nhật.
        if (dinh.Count == 2)
            return Khung.ChuNhat;

        // Khung đa giác chỉ thay được bằng hình chữ nhật bao khi mọi điểm bám của vật nằm trong cả hai
        // hoặc ngoài cả hai.
        var boi = Math.Max(1.0, Math.Max(max.X - min.X, max.Y - min.Y)) * Nho;
        // For polygons, each snap point of each target must get the same inside/outside answer
        // from the bounding box and the polygon. The tolerance scales with the larger side and is
        // at least Nho, so a 100 × 40 frame uses 1e-7.
        foreach (var v in vat)
            foreach (var p in v.GetSnapPoints())
            {
                // Inclusive box test widened by the tolerance.
                bool hopBbox = p.X >= min.X - boi && p.X <= max.X + boi && p.Y >= min.Y - boi && p.Y <= max.Y + boi;
                // A point inside the box but outside an L-shaped polygon, for example, makes the
                // frame unrepresentable.
                if (hopBbox != TrongDaGiac(dinh, p, boi))
                    return Khung.KhongDienDatDuoc;
            }

        return Khung.ChuNhat;
    }

    private static bool TrongDaGiac(List<Vec2> dinh, Vec2 p, double co)
    {
        // Even-odd ray casting toward +X; each crossed edge flips the flag.
        bool trong = false;
        // j trails i by one, starting at the last vertex, so the closing edge is included.
        for (int i = 0, j = dinh.Count - 1; i < dinh.Count; j = i++)
        {
            var a = dinh[i];
            var b = dinh[j];
            if (KhoangCachToiDoan(p, a, b) <= co)
                return true;
            // The edge counts only when its ends straddle p.Y, which also keeps b.Y - a.Y nonzero
            // in the division; the crossing must lie right of p.
            if ((a.Y > p.Y) != (b.Y > p.Y)
                && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                trong = !trong;
        }
        return trong;
    }

    private static double KhoangCachToiDoan(Vec2 p, Vec2 a, Vec2 b)
    {
        var cạnh = b - a;
        // Squared edge length.
        var bc2 = Vec2.Dot(cạnh, cạnh);
        // Degenerate edge: the distance to its single point.
        if (bc2 < 1e-24)
            return Vec2.Distance(p, a);
        // Projection parameter clamped to [0, 1] gives the nearest point on the segment, not on
        // the infinite line.
        var t = Math.Clamp(Vec2.Dot(p - a, cạnh) / bc2, 0, 1);
        return Vec2.Distance(p, a + cạnh * t);
    }

    private static Vec2 Xoay(Vec2 v, double goc)
    {
        // Angle in radians, counter-clockwise; 0 returns v unchanged, skipping the trigonometry.
        if (goc == 0)
            return v;
        var c = Math.Cos(goc);
        var s = Math.Sin(goc);
        return new Vec2(v.X * c - v.Y * s, v.X * s + v.Y * c);
    }

    private static bool HuuHan(Vec2 p) => double.IsFinite(p.X) && double.IsFinite(p.Y);

    private static string So(double v)
    {
        // Rounds to six decimals and prints without trailing zeros, with invariant culture.
        // Example: 2.50000001 gives "2.5", and 1e-7 gives "0".
        var r = Math.Round(v, 6);
        if (r == 0)
            r = 0; // bỏ dấu âm của -0
        return r.ToString("0.######", CultureInfo.InvariantCulture);
    }

    private static bool TryDocSo(string? chu, out double so)
    {
        so = 0;
        // Invariant culture with NumberStyles.Float, so "1e3" reads as 1000 while "1,5" fails; NaN
        // and infinities are rejected.
        return !string.IsNullOrWhiteSpace(chu)
            && double.TryParse(chu.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out so)
            && double.IsFinite(so);
    }

    /// <summary>Trạng thái hiển thị khớp đúng các vật đang hiện lúc lưu; không khớp trạng thái nào thì lấy trạng thái đầu.</summary>
    private static string TrangThaiLucLuu(KhoiDongNguon nguon, Dictionary<int, Guid> ma, BlockDefinition def)
    {
        // An index counts as shown when AnSan has an entry for it that is false; an index beyond
        // AnSan counts as hidden.
        var hien = ma.Keys.Where(i => i < nguon.AnSan.Count && !nguon.AnSan[i]).Select(i => ma[i]).ToHashSet();
        foreach (var tt in def.VisibilityStates)
            if (hien.SetEquals(tt.VisibleIds))
                return tt.Name;
        return def.VisibilityStates[0].Name;
    }

    private static string TenKhongTrung(BlockDefinition def, string ten)
    {
        var ketQua = ten;
        // Tries the name, then "name 2", "name 3" and so on against all parameter names, ignoring
        // case. Example: with "Xoay" and "Xoay 2" taken, it returns "Xoay 3".
        for (int n = 2; def.Parameters.Any(p => p.Name.Equals(ketQua, StringComparison.OrdinalIgnoreCase)); n++)
            ketQua = $"{ten} {n}";
        return ketQua;
    }

    /// <summary>
    /// Dựng định nghĩa từ các vật của một bản thể; trả null khi trạng thái hiển thị mặc định không khớp đúng các vật
    /// đang hiện.
    /// </summary>
    public static BlockDefinition? DungTuBanThe(KhoiDongNguon nguon, string ten, IReadOnlyList<Entity> vat, IReadOnlyList<bool> an)
    {
        // Only sources with a visibility parameter and states can be checked this way.
        if (nguon.TenHienThi is null || nguon.TrangThai.Count == 0)
            return null;
        // The instance lists must align index for index with the source entity list.
        if (vat.Count != nguon.Vat.Count || an.Count != vat.Count)
            return null;
        // The new record copies only the visibility data and replaces entities and hidden flags
        // with the instance's, so the built definition has just the visibility parameter.
        var phieu = new KhoiDongNguon
        {
            Ten = ten,
            TenHienThi = nguon.TenHienThi,
            ViTriHienThi = nguon.ViTriHienThi,
        };
        phieu.Vat.AddRange(vat);
        phieu.AnSan.AddRange(an);
        phieu.VatDoHienThiQuan.UnionWith(nguon.VatDoHienThiQuan);
        // State sets are copied into new HashSets rather than shared with nguon.
        foreach (var (t, hai) in nguon.TrangThai)
            phieu.TrangThai.Add((t, new HashSet<int>(hai)));
        // Null when no state name survived.
        var dong = DungDinhNghia(phieu);
        if (dong is null)
            return null;
        // Single holds because DungDinhNghia adds at most one visibility parameter, and it exists
        // whenever dong is not null.
        var macDinh = dong.Parameters.Single(p => p.Kind == BlockParamKind.VisibilityState).DefaultValue;
        var trangThai = dong.VisibilityStates.First(s => s.Name.Equals(macDinh, StringComparison.OrdinalIgnoreCase));
        // Ids of the instance entities that are present and not hidden; the definition is accepted
        // only when they equal the default state exactly.
        var haiDung = new HashSet<Guid>();
        for (int i = 0; i < vat.Count; i++)
            if (vat[i] is not null && !an[i])
                haiDung.Add(vat[i]!.Id);
        return haiDung.SetEquals(trangThai.VisibleIds) ? dong : null;
    }

    /// <summary>
    /// Gợi ý giá trị cho tham số khoảng cách: đo độ dịch của từng điểm bám giữa vật gốc và vật của bản thể theo
    /// phương hành động, rồi xếp theo số lần gặp.
    /// </summary>
    public static Dictionary<string, List<double>> GoiYKhoangCach(KhoiDongNguon nguon, BlockDefinition dong, IReadOnlyList<Entity> vatBanThe)
    {
        var goi = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
        // The instance must have at least as many entities as the source so that indices line up.
        if (vatBanThe.Count < nguon.Vat.Count)
            return goi;
        // Chỉ số các vật trong bản thể khớp danh sách phiếu.
        var chiSo = new Dictionary<Guid, int>();
        // Maps entity id back to its source index, for looking up both the source and the instance
        // entity at that index.
        for (int i = 0; i < nguon.Vat.Count; i++)
            if (nguon.Vat[i] is { } v)
                chiSo[v.Id] = i;

        // Parameters whose default does not parse get no entry in the result.
        foreach (var ts in dong.Parameters.Where(p => p.Kind == BlockParamKind.Distance))
        {
            if (!TryDocSo(ts.DefaultValue, out var mac))
                continue;
            // Votes per candidate parameter value.
            var dem = new Dictionary<double, int>();
            foreach (var hd in dong.Actions)
            {
                // Only Stretch and Move actions of this parameter are measured here; Scale and
                // Stretch are also handled by the pair-based pass below.
                if ((hd.Kind != BlockActionKind.Stretch && hd.Kind != BlockActionKind.Move) || !string.Equals(hd.ParameterName, ts.Name, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Falls back to the parameter's base-to-handle line when the action has no
                // direction.
                var huongKho = hd.Direction.Length < Nho ? ts.HandlePoint - ts.BasePoint : hd.Direction;
                if (huongKho.Length < Nho || !double.IsFinite(hd.DistanceMultiplier))
                    continue;
                // kho is the displacement of a snap point per unit change of the parameter.
                var kho = huongKho.Normalized() * hd.DistanceMultiplier;
                var doDai = Vec2.Dot(kho, kho);
                if (doDai < Nho)
                    continue;
                foreach (var id in hd.TargetIds)
                {
                    if (!chiSo.TryGetValue(id, out var i))
                        continue;
                    var d = nguon.Vat[i];
                    var s = vatBanThe[i];
                    // Both entities must exist and have the same runtime type for their snap
                    // points to correspond.
                    if (d is null || s is null || d.GetType() != s.GetType())
                        continue;
                    var truoc = d.GetSnapPoints().ToList();
                    var sau = s.GetSnapPoints().ToList();
                    // Snap point lists are compared position by position, so their counts must
                    // agree.
                    if (truoc.Count != sau.Count)
                        continue;
                    for (int n = 0; n < truoc.Count; n++)
                    {
                        var dich = sau[n] - truoc[n];
                        // Unmoved points give no information.
                        if (dich.Length < 1e-6)
                            continue;
                        // t is the parameter change that explains the shift. Example: default 10,
                        // kho (0.5, 0) and a point moved by (2, 0) give t = 1 / 0.25 = 4, a
                        // candidate of 14.
                        var t = Vec2.Dot(dich, kho) / doDai;
                        // Độ dịch lệch khỏi phương hành động thì không phải do tham số này.
                        if ((dich - kho * t).Length > 1e-6 * Math.Max(1, dich.Length))
                            continue;
                        // Rounding to four decimals lets nearly equal measurements share a vote.
                        var gia = Math.Round(mac + t, 4);
                        dem[gia] = dem.TryGetValue(gia, out var soLan) ? soLan + 1 : 1;
                    }
                }
            }

            // Adds votes from distances between point pairs before the ranking.
            GoiYTuKhoangCachTrongVat(nguon, dong, vatBanThe, chiSo, ts, mac, dem);
            // Keeps the TranGoiY values with the most votes; ties go to the smaller value.
            goi[ts.Name] = dem.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).Take(TranGoiY)
                .Select(kv => kv.Key).ToList();
        }

        return goi;
    }

    /// <summary>
    /// Bầu thêm giá trị từ khoảng cách giữa hai điểm bám trong cùng một vật: với kéo giãn, một điểm trong khung và
    /// một điểm ngoài khung; với phóng to, tỉ lệ độ dài trước và sau.
    /// </summary>
    private static void GoiYTuKhoangCachTrongVat(KhoiDongNguon nguon, BlockDefinition dong, IReadOnlyList<Entity> vatBanThe,
        Dictionary<Guid, int> chiSo, BlockParameter ts, double mac, Dictionary<double, int> dem)
    {
        // Rounds to four decimals so nearly equal measurements share a vote; non-finite values are
        // ignored.
        void Bau(double gia)
        {
            if (!double.IsFinite(gia))
                return;
            gia = Math.Round(gia, 4);
            dem[gia] = dem.TryGetValue(gia, out var n) ? n + 1 : 1;
        }

        foreach (var hd in dong.Actions)
        {
            if ((hd.Kind != BlockActionKind.Stretch && hd.Kind != BlockActionKind.Scale) || !string.Equals(hd.ParameterName, ts.Name, StringComparison.OrdinalIgnoreCase))
                continue;
            // Frame corners stay default for Scale, where TrongKhung is never called.
            var kho = default(Vec2);
            double doDai = 0;
            var khMin = default(Vec2);
            var khMax = default(Vec2);
            bool TrongKhung(Vec2 p) => p.X >= khMin.X - Nho && p.X <= khMax.X + Nho
                && p.Y >= khMin.Y - Nho && p.Y <= khMax.Y + Nho;

            // Stretch needs a usable direction and multiplier; a Scale action instead needs a
            // positive default, checked in the else branch.
            if (hd.Kind == BlockActionKind.Stretch)
            {
                var huongKho = hd.Direction.Length < Nho ? ts.HandlePoint - ts.BasePoint : hd.Direction;
                if (huongKho.Length < Nho || !double.IsFinite(hd.DistanceMultiplier))
                    continue;
                kho = huongKho.Normalized() * hd.DistanceMultiplier;
                doDai = Vec2.Dot(kho, kho);
                if (doDai < Nho)
                    continue;
                // RectMin and RectMax put the stored frame corners in min/max order.
                khMin = ModifyGeometry.RectMin(hd.FrameMin, hd.FrameMax);
                khMax = ModifyGeometry.RectMax(hd.FrameMin, hd.FrameMax);
            }
            else if (mac <= Nho)
                continue;

            // Same index lookup, type match and snap-count checks as in GoiYKhoangCach.
            foreach (var id in hd.TargetIds)
            {
                if (!chiSo.TryGetValue(id, out var i))
                    continue;
                var d = nguon.Vat[i];
                var s = vatBanThe[i];
                if (d is null || s is null || d.GetType() != s.GetType())
                    continue;
                var truoc = d.GetSnapPoints().ToList();
                var sau = s.GetSnapPoints().ToList();
                if (truoc.Count != sau.Count)
                    continue;

                // Every ordered pair of distinct snap points of one entity.
                for (int i1 = 0; i1 < truoc.Count; i1++)
                    for (int j = 0; j < truoc.Count; j++)
                    {
                        if (i1 == j)
                            continue;
                        var khoangGoc = truoc[i1] - truoc[j];
                        // Squared distance between the same pair in the instance.
                        var dDayGoc = Vec2.Dot(sau[i1] - sau[j], sau[i1] - sau[j]);
                        if (hd.Kind == BlockActionKind.Scale)
                        {
                            // Scale: each unordered pair is used once, because equal indices were
                            // skipped. The vote is default × new distance / old distance. Example:
                            // default 10 with a distance growing from 4 to 6 gives 15.
                            if (j >= i1 && khoangGoc.Length >= 1e-6)
                                Bau(mac * Math.Sqrt(dDayGoc) / khoangGoc.Length);
                            continue;
                        }
                        // Stretch: only pairs whose first point lies in the frame and whose second
                        // lies outside, so only the first point moves, by t·kho.
                        if (!TrongKhung(truoc[i1]) || TrongKhung(truoc[j]))
                            continue;
                        // |khoangGoc + t·kho|² = dDayGoc là phương trình bậc hai theo t.
                        var b = 2 * Vec2.Dot(khoangGoc, kho);
                        // Solving doDai·t² + b·t + c = 0 gives t.
                        var c = Vec2.Dot(khoangGoc, khoangGoc) - dDayGoc;
                        // A negative discriminant means no parameter change yields that distance.
                        var tho = b * b - 4 * doDai * c;
                        if (tho < 0)
                            continue;
                        var can = Math.Sqrt(tho);
                        // Example: old offset (3, 0), kho (1, 0), new distance 5. Then b = 6, c =
                        // 9 - 25 = -16, discriminant 100 and root 10, giving votes for mac + 2 and
                        // mac - 8.
                        Bau(mac + (-b + can) / (2 * doDai));
                        if (can > Nho)
                            Bau(mac + (-b - can) / (2 * doDai));
                    }
            }
        }
    }

    /// <summary>Đoán giá trị tham số để hình dựng từ định nghĩa trùng hình của bản thể.</summary>
    public static Dictionary<string, string>? DoanGiaTri(BlockDefinition dong, IReadOnlyList<Entity> hinhBanThe,
        IReadOnlyDictionary<string, List<double>>? goiY = null)
        => DoanGiaTriLoi(dong, hinhBanThe, goiY, null, false, out _);

    // =================== Tham số cực ===================

    /// <summary>
    /// Chữ ký hình: kiểu vật, tên khối và các điểm bám làm tròn một chữ số, đếm theo số lần gặp.
    /// </summary>
    private static Dictionary<string, int> ChuKy(IEnumerable<Entity> vat)
    {
        var chuKy = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var v in vat)
        {
            // Adding 0.0 turns a rounded -0 into 0 so it prints as "0". Sorting makes the key
            // independent of snap point order.
            var diem = v.GetSnapPoints().Select(p => FormattableString.Invariant($"{Math.Round(p.X, 1) + 0.0:0.#},{Math.Round(p.Y, 1) + 0.0:0.#}"))
                .OrderBy(s => s, StringComparer.Ordinal).ToList();
            // Key is the runtime type name, the block name for block references, and the sorted
            // points.
            var khoa = v.GetType().Name + (v is CadBlockReference r ? ":" + r.BlockName : "") + "|" + string.Join(";", diem);
            // Counts repeats, so identical entities form a multiset rather than collapsing to one
            // key.
            chuKy[khoa] = chuKy.TryGetValue(khoa, out var n) ? n + 1 : 1;
        }
        return chuKy;
    }

    /// <summary>
    /// Gợi ý giá trị cho mọi tham số cực dưới dạng "chiều dài;góc": góc lấy từ độ quay của điểm bám quanh điểm gốc,
    /// chiều dài từ độ dịch còn lại theo phương cực. Xếp theo số phiếu bầu.
    /// </summary>
    public static Dictionary<string, List<string>> GoiYCuc(KhoiDongNguon nguon, BlockDefinition dong, IReadOnlyList<Entity> vatBanThe)
    {
        // Polar parameters with no polar action get no entry.
        var goi = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // The instance must cover every source index.
        if (vatBanThe.Count < nguon.Vat.Count)
            return goi;
        var chiSo = new Dictionary<Guid, int>();
        for (int i = 0; i < nguon.Vat.Count; i++)
            if (nguon.Vat[i] is { } v)
                chiSo[v.Id] = i;

        // Cặp điểm bám trước/sau của từng vật trong hành động; cờ đúng với vật bị kéo, sai với vật chỉ xoay.
        List<(Vec2 truoc, Vec2 sau, bool keo)> PhieuCuc(BlockAction hd)
        {
            var phieu = new List<(Vec2 truoc, Vec2 sau, bool keo)>();
            // Stretch targets are flagged true and rotate-only targets false; an id in neither
            // list contributes nothing.
            foreach (var (id, laKeo) in hd.TargetIds.Select(x => (x, true)).Concat(hd.RotateIds.Select(x => (x, false))))
            {
                if (!chiSo.TryGetValue(id, out var viTri))
                    continue;
                var vatGoc = nguon.Vat[viTri];
                var vatSau = vatBanThe[viTri];
                if (vatGoc is null || vatSau is null || vatGoc.GetType() != vatSau.GetType())
                    continue;
                var diemTruoc = vatGoc.GetSnapPoints().ToList();
                var diemSau = vatSau.GetSnapPoints().ToList();
                if (diemTruoc.Count != diemSau.Count)
                    continue;
                for (int n = 0; n < diemTruoc.Count; n++)
                    phieu.Add((diemTruoc[n], diemSau[n], laKeo));
            }
            return phieu;
        }

        foreach (var ts in dong.Parameters.Where(p => p.Kind == BlockParamKind.Polar))
        {
            // Length and angle are read through KhoiDong.CucHienTai for a reference that has no
            // parameter values set.
            var (mac, macGoc) = GalbeLix.Core.Entities.KhoiDong.CucHienTai(new CadBlockReference { BlockName = dong.Name }, ts);
            var goc0 = ts.BasePoint;
            var cuc = dong.Actions.Where(a => a.Kind == BlockActionKind.Polar
                && string.Equals(a.ParameterName, ts.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (cuc.Count == 0)
                continue;

            // Angle 0 starts with zero votes, so it stays among the three candidates whenever
            // fewer than three rotation angles are measured.
            var dem = new Dictionary<double, int> { [0] = 0 };
            foreach (var hd in cuc)
                foreach (var (truoc, sau, _) in PhieuCuc(hd))
                {
                    var vt = truoc - goc0;
                    var vs = sau - goc0;
                    // Only points that kept their distance from the base point count as a pure
                    // rotation.
                    if (vt.Length < 1e-6 || Math.Abs(vt.Length - vs.Length) > 1e-6 * Math.Max(1, vt.Length))
                        continue;
                    // Rotation in degrees, normalized to [0, 360) and rounded to four decimals;
                    // -90 becomes 270. Rounding can produce 360, which the next check folds to 0.
                    var doQuay = (Math.Atan2(vs.Y, vs.X) - Math.Atan2(vt.Y, vt.X)) * 180 / Math.PI;
                    doQuay = Math.Round((doQuay % 360 + 360) % 360, 4);
                    if (doQuay >= 360)
                        doQuay -= 360;
                    dem[doQuay] = dem.TryGetValue(doQuay, out var n) ? n + 1 : 1;
                }

            var dem2 = new Dictionary<string, int>(StringComparer.Ordinal);
            // Votes are keyed by the exact "length;angle" text that would be stored; non-positive
            // or non-finite lengths are ignored.
            void Bau(double kc, double g, int phieu)
            {
                if (!double.IsFinite(kc) || kc <= Nho || !double.IsFinite(g))
                    return;
                var khoa = So(kc) + ";" + So(g);
                dem2[khoa] = dem2.TryGetValue(khoa, out var n) ? n + phieu : phieu;
            }
            // Với mỗi góc ứng viên, phần dịch còn lại sau khi quay mà nằm trên phương cực thì cho ra chiều dài.
            foreach (var g in dem.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).Take(3).Select(kv => kv.Key))
            {
                // For each of the three most-voted angles, mang is the resulting absolute angle,
                // the default angle plus the rotation.
                var rad = g * Math.PI / 180;
                var mang = macGoc + g;
                // Every candidate angle also gets one vote paired with the unchanged length.
                Bau(mac, mang, 1);
                foreach (var hd in cuc)
                {
                    // A zero or non-finite multiplier cannot be divided by, so such actions give
                    // no length.
                    if (Math.Abs(hd.DistanceMultiplier) <= Nho || !double.IsFinite(hd.DistanceMultiplier))
                        continue;
                    // hui is the unit vector along the polar direction for this action, including
                    // its AngleOffset when finite.
                    var hui = GalbeLix.Core.Entities.KhoiDong.DiemCuc(Vec2.Zero, 1, mang + (double.IsFinite(hd.AngleOffset) ? hd.AngleOffset : 0));
                    foreach (var (truoc, sau, keo) in PhieuCuc(hd))
                    {
                        // Rotate-only entities do not move along the axis, so only stretched ones
                        // are measured.
                        if (!keo)
                            continue;
                        // What remains of the shift after undoing the candidate rotation about the
                        // base point.
                        var v = sau - (goc0 + (truoc - goc0).Rotate(rad));
                        if (v.Length < 1e-6)
                            continue;
                        var banDo = Vec2.Dot(v, hui);
                        if ((v - hui * banDo).Length > 1e-6 * Math.Max(1, v.Length))
                            continue; // vật không nằm trên trục cực của hành động này
                        // The projection on the axis divided by the multiplier is the length
                        // change; these votes weigh 2, so they outrank bare angle votes. Example:
                        // default 10, multiplier 1 and residual 3 give length 13.
                        Bau(mac + banDo / hd.DistanceMultiplier, mang, 2);
                    }
                }
            }

            // Keeps the TranGoiYCuc keys with the most votes; ties are broken by ordinal text
            // order.
            goi[ts.Name] = dem2.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal)
                .Take(TranGoiYCuc).Select(kv => kv.Key).ToList();
        }
        return goi;
    }

    // =================== Khớp bản vẽ ===================

    /// <summary>
    /// Thử các tổ hợp trạng thái hiển thị, lật, giá trị khoảng cách và cực cho đến khi hình dựng trùng chữ ký với
    /// hình của bản thể. Khi cho dời, hai hình được so sau khi dời góc dưới trái về cùng chỗ.
    /// </summary>
    private static Dictionary<string, string>? DoanGiaTriLoi(BlockDefinition dong, IReadOnlyList<Entity> hinhBanThe,
        IReadOnlyDictionary<string, List<double>>? goiY, IReadOnlyDictionary<string, List<string>>? goiYCuc, bool choDoi, out Vec2 doi)
    {
        // doi is only changed when a translated match succeeds.
        doi = Vec2.Zero;
        var chuKyDich = ChuKy(hinhBanThe);
        // Reference corner for the translated comparison; an instance without finite snap points
        // cannot be compared that way.
        Vec2? gocDich = choDoi ? GocDuoiTrai(hinhBanThe) : null;
        if (choDoi && gocDich is null)
            return null;

        var hienThi = dong.Parameters.FirstOrDefault(p => p.Kind == BlockParamKind.VisibilityState);
        // The default state is tried first. Without a visibility parameter, a single null stands
        // for no state.
        IEnumerable<string?> trangThai = hienThi is not null
            ? dong.VisibilityStates.Select(s => s.Name)
                .OrderBy(t => string.Equals(t, hienThi.DefaultValue, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            : new string?[] { null };
        // Each flip beyond TranThamSoLat stays at its default, and each remaining one is a bit in
        // maLat.
        var lat = dong.Parameters.Where(p => p.Kind == BlockParamKind.Flip).Take(TranThamSoLat).ToList();
        var soToHopLat = 1 << lat.Count;

        var thamSo = dong.Parameters.Where(p => p.Kind == BlockParamKind.Distance).ToList();
        var luaChon = new List<List<string>>();
        for (int m = 0; m < thamSo.Count; m++)
        {
            var ts = thamSo[m];
            // The default comes first, so combination 0 is the all-defaults guess.
            var ds = new List<string> { ts.DefaultValue };
            if (m < TranThamSoKhoangCach && goiY is not null && goiY.TryGetValue(ts.Name, out var goi))
            {
                // Suggestions that are non-finite or equal to the default within 1e-6 are skipped;
                // a default that does not parse gives NaN, which equals nothing.
                var mac = TryDocSo(ts.DefaultValue, out var so) ? so : double.NaN;
                foreach (var g in goi)
                {
                    if (!double.IsFinite(g) || Math.Abs(g - mac) < 1e-6)
                        continue;
                    var chu = So(g);
                    if (!ds.Contains(chu))
                        ds.Add(chu);
                }
            }
            luaChon.Add(ds);
        }

        // Polar parameters are appended to thamSo so one mixed-radix loop covers both kinds while
        // luaChon stays index-parallel.
        var cuc = dong.Parameters.Where(p => p.Kind == BlockParamKind.Polar).ToList();
        for (int y = 0; y < cuc.Count; y++)
        {
            var ds = new List<string> { cuc[y].DefaultValue };
            if (y < TranThamSoCuc && goiYCuc is not null && goiYCuc.TryGetValue(cuc[y].Name, out var goi))
                foreach (var chu in goi)
                    if (!ds.Contains(chu))
                        ds.Add(chu);
            thamSo.Add(cuc[y]);
            luaChon.Add(ds);
        }

        // Total combinations is the product of option counts; 3 distance options and 2 polar
        // options give 6.
        var soToHop = luaChon.Aggregate(1, (s, ds) => s * ds.Count);
        // Order: visibility state outermost, then flip bits, then value combinations; the first
        // match returns.
        foreach (var tt in trangThai)
            for (int maLat = 0; maLat < soToHopLat; maLat++)
                for (int maToHop = 0; maToHop < soToHop; maToHop++)
                {
                    var gia = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    if (hienThi is not null && tt is not null)
                        gia[hienThi.Name] = tt;
                    for (int b = 0; b < lat.Count; b++)
                        gia[lat[b].Name] = (maLat & (1 << b)) != 0 ? "1" : "0";
                    // maToHop is read as a mixed-radix number with the first parameter as the
                    // lowest digit. With counts 3 and 2, maToHop 4 picks option 4 % 3 = 1 for the
                    // first and 4 / 3 = 1 for the second.
                    var con = maToHop;
                    for (int n = 0; n < thamSo.Count; n++)
                    {
                        gia[thamSo[n].Name] = luaChon[n][con % luaChon[n].Count];
                        con /= luaChon[n].Count;
                    }
                    var chen = new CadBlockReference { BlockName = dong.Name, ParameterValues = gia };
                    // Builds the entities for these values through KhoiDong.ApThamSo and compares
                    // their signature with the instance's.
                    var hinh = GalbeLix.Core.Entities.KhoiDong.ApThamSo(dong, chen);
                    if (!choDoi)
                    {
                        if (CungChuKy(chuKyDich, ChuKy(hinh)))
                            return gia;
                        continue;
                    }
                    if (GocDuoiTrai(hinh) is not Vec2 gocHinh)
                        continue;
                    // t carries the generated lower-left corner onto the instance's; the instance
                    // is moved by -t instead, so the generated shape is compared where it was
                    // built.
                    var t = gocDich!.Value - gocHinh;
                    var hinhDoi = hinhBanThe.Select(e =>
                    {
                        var c = e.CloneEntity();
                        c.Transform(p => p - t);
                        return c;
                    });
                    if (CungChuKy(ChuKy(hinhDoi), ChuKy(hinh)))
                    {
                        // The offset is reported only when the values match.
                        doi = t;
                        return gia;
                    }
                }
        return null;
    }

    /// <summary>
    /// Đoán giá trị tham số của một bản thể; khối có tham số xoay thì thử thêm các góc xoay gợi ý.
    /// </summary>
    public static Dictionary<string, string>? DoanGiaTriCoXoay(KhoiDongNguon nguon, BlockDefinition dong, IReadOnlyList<Entity>? vatBanThe, IReadOnlyList<Entity> hinhBanThe)
        => DoanGiaTriCoXoayLoi(nguon, dong, vatBanThe, hinhBanThe, false, out _);

    private static Dictionary<string, string>? DoanGiaTriCoXoayLoi(KhoiDongNguon nguon, BlockDefinition dong,
        IReadOnlyList<Entity>? vatBanThe, IReadOnlyList<Entity> hinhBanThe, bool choDoi, out Vec2 doi)
    {
        // Stays zero unless a translated match is found.
        doi = Vec2.Zero;

        // Gợi ý chỉ sắp thứ tự thử: đo gợi ý lỗi thì bỏ gợi ý chứ không bỏ lần đoán.
        Dictionary<string, List<double>>? GoiKhoangCach(IReadOnlyList<Entity>? vat)
        {
            // Suggestions need both the source record and the instance entities, and a parameter
            // of the right kind.
            if (nguon is null || vat is null || !dong.Parameters.Any(p => p.Kind == BlockParamKind.Distance))
                return null;
            try
            {
                return GoiYKhoangCach(nguon, dong, vat);
            }
            catch (Exception)
            {
                return null;
            }
        }

        Dictionary<string, List<string>>? GoiCuc(IReadOnlyList<Entity>? vat)
        {
            if (nguon is null || vat is null || !dong.Parameters.Any(p => p.Kind == BlockParamKind.Polar))
                return null;
            try
            {
                return GoiYCuc(nguon, dong, vat);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Only the first rotation parameter is searched; without one, a single pass runs with no
        // un-rotation.
        var thamSoXoay = dong.Parameters.FirstOrDefault(p => p.Kind == BlockParamKind.Rotation);
        if (thamSoXoay is null)
            return DoanGiaTriLoi(dong, hinhBanThe, GoiKhoangCach(vatBanThe), GoiCuc(vatBanThe), choDoi, out doi);
        var tam = thamSoXoay.BasePoint; // xoay bản thể ngược lại quanh điểm gốc của tham số xoay
        // Angles in degrees from GoiYGoc, with 0 tried first.
        foreach (var goc in GoiYGoc(nguon, vatBanThe))
        {
            // Negative angle turns the instance back by the candidate rotation.
            var rad = -goc * Math.PI / 180;
            List<Entity> Quay(IEnumerable<Entity> ds) => ds.Select(e =>
            {
                var c = e.CloneEntity();
                c.Transform(p => tam + (p - tam).Rotate(rad));
                return c;
            }).ToList();
            // At zero angle the original lists are reused rather than cloned.
            IReadOnlyList<Entity> hinh = Math.Abs(goc) < Nho ? hinhBanThe : Quay(hinhBanThe);
            // Null entries are kept as null so the instance list still lines up with nguon.Vat.
            IReadOnlyList<Entity>? vat = vatBanThe is not null && Math.Abs(goc) >= Nho
                ? vatBanThe.Select(e => e is null ? null : Quay(new[] { e })[0]).ToList()!
                : vatBanThe;
            var doan = DoanGiaTriLoi(dong, hinh, GoiKhoangCach(vat), GoiCuc(vat), choDoi, out var doiXoay);
            if (doan is null)
                continue;
            // The rotation value is the tried angle in degrees, written through So.
            doan[thamSoXoay.Name] = So(goc);
            // Độ dời đo trong hệ đã xoay ngược, nên quay nó về hệ bản vẽ.
            doi = doiXoay.Rotate(goc * Math.PI / 180);
            return doan;
        }
        return null;
    }

    /// <summary>Như DoanGiaTriCoXoay, nhưng thử thêm bản thể lật qua trục X; cho biết có phải lật hay không.</summary>
    public static Dictionary<string, string>? DoanGiaTriCoXoayHoacLatDuongCua(KhoiDongNguon nguon, BlockDefinition dong, IReadOnlyList<Entity>? vatBanThe, IReadOnlyList<Entity> hinhBanThe, out bool latDuongCua)
    {
        latDuongCua = false;
        var xoay = DoanGiaTriCoXoay(nguon, dong, vatBanThe, hinhBanThe);
        if (xoay is not null)
            return xoay;
        // Mirrors both the shape and the per-entity list across the X axis and repeats the search
        // once.
        var hinh = hinhBanThe.Select(LatQuaTrucX).ToList();
        // The mirror clones each entity, so the caller's lists are left unchanged.
        var khac = vatBanThe?.Select(e => e is null ? null : LatQuaTrucX(e)).ToList();
        xoay = DoanGiaTriCoXoay(nguon, dong, khac!, hinh);
        latDuongCua = xoay is not null;
        return xoay;
    }

    /// <summary>Đường ra đủ của bộ khớp hình: xoay và lật, rồi nếu cho phép thì thêm độ dời của cả bản thể.</summary>
    public static Dictionary<string, string>? DoanGiaTriDayDu(KhoiDongNguon nguon, BlockDefinition dong, IReadOnlyList<Entity>? vatBanThe, IReadOnlyList<Entity> hinhBanThe, out bool latDuongCua, out Vec2 doi, bool choPhepDoi = true)
    {
        doi = Vec2.Zero;
        var xoayHoacLat = DoanGiaTriCoXoayHoacLatDuongCua(nguon, dong, vatBanThe, hinhBanThe, out latDuongCua);
        // The translated search runs only when both exact searches fail and translation is
        // allowed.
        if (xoayHoacLat is not null || !choPhepDoi)
            return xoayHoacLat;
        // On failure the offset is reset to zero, whatever the search left in it.
        var truot = DoanGiaTriCoXoayLoi(nguon, dong, vatBanThe, hinhBanThe, true, out doi);
        if (truot is null)
            doi = Vec2.Zero;
        return truot;
    }

    /// <summary>Cộng độ dời trong hệ khối vào điểm chèn theo tọa độ bản vẽ.</summary>
    public static void DoiBanChenTheoKhoi(CadBlockReference chen, Vec2 doi)
    {
        // Offsets under 1e-12 leave the insertion point untouched.
        if (doi.Length < 1e-12)
            return;
        chen.Insertion = chen.RaToaDoBanVe(doi);
    }

    /// <summary>Lật chèn qua trục X: đảo soi gương và cộng nửa vòng vào góc xoay.</summary>
    public static void LatBanChenQuaTrucX(CadBlockReference chen)
    {
        chen.SoiGuong = !chen.SoiGuong;
        // The % operator keeps the sign of its left operand, so negative angles are wrapped back.
        // Example: -3π/2 + π = -π/2, stored as 3π/2.
        var goc = (chen.RotationRad + Math.PI) % (2 * Math.PI);
        chen.RotationRad = goc < 0 ? goc + 2 * Math.PI : goc;
    }

    /// <summary>
    /// Các góc xoay nên thử: 0, rồi các góc chênh hay gặp nhất giữa vật gốc và vật của bản thể, rồi 90/180/270.
    /// </summary>
    private static List<double> GoiYGoc(KhoiDongNguon? nguon, IReadOnlyList<Entity>? vatBanThe)
    {
        var dem = new Dictionary<double, int>();
        // Measuring needs the source record and an instance at least as long as the source list.
        if (nguon is not null && vatBanThe is not null && vatBanThe.Count >= nguon.Vat.Count)
        {
            for (int i = 0; i < nguon.Vat.Count; i++)
            {
                if (nguon.Vat[i] is not { } d || vatBanThe[i] is not { } s || d.GetType() != s.GetType())
                    continue;
                // The first two snap points of each entity give a direction for comparing before
                // and after.
                var truoc = d.GetSnapPoints().Take(2).ToList();
                var sau = s.GetSnapPoints().Take(2).ToList();
                if (truoc.Count < 2 || sau.Count < 2)
                    continue;
                var uo = truoc[1] - truoc[0];
                var lai = sau[1] - sau[0];
                if (uo.Length < Nho || lai.Length < Nho)
                    continue;
                // Rotation in degrees, normalized to [0, 360) and rounded to two decimals.
                var goc = (Math.Atan2(lai.Y, lai.X) - Math.Atan2(uo.Y, uo.X)) * 180 / Math.PI;
                goc = Math.Round((goc % 360 + 360) % 360, 2);
                if (goc >= 360)
                    goc -= 360;
                dem[goc] = dem.TryGetValue(goc, out var n) ? n + 1 : 1;
            }
        }

        // 0 always comes first, so an unrotated match is found before any other angle is tried.
        var ketQua = new List<double> { 0 };
        // Up to TranGoiY most common angles follow, ties going to the smaller angle.
        foreach (var g in dem.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).Select(kv => kv.Key).Take(TranGoiY))
            if (!ketQua.Contains(g))
                ketQua.Add(g);
        // Quarter turns are appended last unless already present; the equality test is exact.
        foreach (var g in new[] { 90d, 180d, 270d })
            if (!ketQua.Contains(g))
                ketQua.Add(g);
        return ketQua;
    }

    private static Vec2? GocDuoiTrai(IEnumerable<Entity> vat)
    {
        // Minimum X and minimum Y are taken independently, so the corner is that of the bounding
        // box and need not be a snap point.
        double x = double.PositiveInfinity;
        double y = double.PositiveInfinity;
        foreach (var p in vat.SelectMany(v => v.GetSnapPoints()))
        {
            if (!HuuHan(p))
                continue;
            if (p.X < x)
                x = p.X;
            if (p.Y < y)
                y = p.Y;
        }
        // Null when no finite snap point exists.
        return double.IsFinite(x) && double.IsFinite(y) ? new Vec2(x, y) : null;
    }

    /// <summary>
    /// Multiset equality: the same number of keys and the same count for each key.
    /// </summary>
    private static bool CungChuKy(Dictionary<string, int> a, Dictionary<string, int> b)
        => a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var n) && n == kv.Value);

    /// <summary>
    /// Works on a clone with Y negated; the given entity is not changed.
    /// </summary>
    internal static Entity LatQuaTrucX(Entity e)
    {
        var ban = e.CloneEntity();
        ban.Transform(p => new Vec2(p.X, -p.Y));
        return ban;
    }

    // =================== Đổi đơn vị ===================

    /// <summary>
    /// Nhân toạ độ và số đo chiều dài của định nghĩa với <paramref name="heSo"/>; góc giữ nguyên.
    /// </summary>
    public static void QuyDoiDonVi(BlockDefinition def, double heSo)
    {
        // Factors that are non-finite, non-positive or within 1e-12 of 1 change nothing.
        if (!double.IsFinite(heSo) || heSo <= 0 || Math.Abs(heSo - 1) < 1e-12)
            return;
        foreach (var ts in def.Parameters)
        {
            if (ts is null)
                continue;
            // Giá trị bằng khoảng hai điểm thì đo lại sau khi đổi; còn lại nhân hệ số.
            var doBang = GalbeLix.Core.Geometry.Vec2.Distance(ts.BasePoint, ts.HandlePoint);
            // The original point distance was measured before scaling so the default can be
            // compared with it.
            ts.BasePoint *= heSo;
            ts.HandlePoint *= heSo;
            if (ts.Kind == BlockParamKind.Distance)
            {
                // A default that equals the old point distance is re-measured from the scaled
                // points; any other default is multiplied. Example: points 10 apart, default 10
                // and factor 25.4 give 254.
                if (TryDocSo(ts.DefaultValue, out var dd))
                    ts.DefaultValue = Math.Abs(dd - doBang) <= 1e-6
                        ? So(GalbeLix.Core.Geometry.Vec2.Distance(ts.BasePoint, ts.HandlePoint))
                        : So(dd * heSo);
                ts.MinValue *= heSo;
                ts.MaxValue *= heSo;
                ts.ValueIncrement *= heSo;
                continue;
            }
            if (ts.Kind != BlockParamKind.Polar)
                continue;
            // Chữ cực là độ dài;góc nên chỉ nhân riêng độ dài.
            var chu = ts.DefaultValue;
            // Text before the first ';' is the length, and c > 0 requires it to be non-empty; the
            // ';' and the angle text are kept as written.
            var c = chu.IndexOf(';');
            if (c > 0 && TryDocSo(chu[..c], out var dai))
                ts.DefaultValue = (Math.Abs(dai - doBang) <= 1e-6 ? So(GalbeLix.Core.Geometry.Vec2.Distance(ts.BasePoint, ts.HandlePoint)) : So(dai * heSo)) + chu[c..];
            ts.MinValue *= heSo;
            ts.MaxValue *= heSo;
            ts.ValueIncrement *= heSo;
        }
        // Frames, scale bases and spacings of all actions are scaled; multipliers, directions and
        // angles are left as they are.
        foreach (var hd in def.Actions)
        {
            if (hd is null)
                continue;
            hd.FrameMin *= heSo;
            hd.FrameMax *= heSo;
            hd.ScaleBase *= heSo;
            hd.ColumnSize *= heSo;
            hd.RowSize *= heSo;
        }
    }

    /// <summary>
    /// Đổi giá trị tham số khoảng cách và cực trên chèn theo cùng hệ số với định nghĩa.
    /// </summary>
    public static void QuyDoiGiaTri(CadBlockReference chen, BlockDefinition def, double heSo)
    {
        // Same guard as QuyDoiDonVi, so both sides skip the same factors.
        if (!double.IsFinite(heSo) || heSo <= 0 || Math.Abs(heSo - 1) < 1e-12)
            return;
        var gia = chen.ParameterValues;
        if (gia is null || gia.Count <= 0)
            return;
        // Chỉ tham số khoảng cách hoặc cực là số đo chiều dài; xoay, lật, bảng tra và hiển thị không đổi theo đơn vị.
        foreach (var ts in def.Parameters)
        {
            var dung = ts is not null && (ts.Kind == BlockParamKind.Distance || ts.Kind == BlockParamKind.Polar);
            // Keys match parameter names case-insensitively, and the existing key text is reused
            // when writing.
            if (dung && gia.Keys.FirstOrDefault(k => string.Equals(k, ts!.Name, StringComparison.OrdinalIgnoreCase)) is { } ten)
            {
                // Polar values are split at the first ';' or '<'. Only the length is scaled and
                // ';' is always written back, so "10<45" with factor 2 becomes "20;45".
                if (ts is not null && ts.Kind == BlockParamKind.Polar)
                {
                    var chu = gia[ten] ?? "";
                    // An unreadable or empty length leaves the polar value unchanged.
                    var c = chu.IndexOfAny(new[] { ';', '<' });
                    if (c > 0 && TryDocSo(chu[..c], out var dai))
                        gia[ten] = So(dai * heSo) + ";" + chu[(c + 1)..];
                }
                else if (TryDocSo(gia[ten], out var so))
                    gia[ten] = So(so * heSo);
            }
        }
    }
}
