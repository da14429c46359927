using System.Globalization;
using System.Text;
using GalbeLix.Aec;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Text;
using ACadE = ACadSharp.Entities;
using ACadObj = ACadSharp.Objects;

namespace GalbeLix.IO.Dwg;

public sealed partial class ACadSharpDwgExchange : IDwgExporter, IDwgImporter
{
    // --- Nhập: thẻ thuộc tính của block reference -------------------------------

    /// <summary>
    /// Chép thẻ thuộc tính của các block reference vừa đọc vào bản vẽ. Thẻ trùng tag được
    /// giữ bằng khóa &lt;tag&gt;#&lt;n&gt;. Trả số thẻ không có định nghĩa trong khối.
    /// </summary>
    private static int NhapThuocTinh(ProjectDocument doc)
    {
        int thieuDinhNghia = 0;
        if (_banChenCoThuocTinh == null)
            return thieuDinhNghia;

        foreach (var (chen, ins) in _banChenCoThuocTinh)
        {
            var dinhNghia = new Dictionary<string, CadAttributeDef>(StringComparer.OrdinalIgnoreCase);
            if (doc.Blocks.TryGetValue(chen.BlockName, out var khoi))
            {
                foreach (var def in khoi.Entities.OfType<CadAttributeDef>())
                    dinhNghia.TryAdd(def.Tag, def);
            }

            foreach (var att in ins.Attributes)
            {
                string tag = att.Tag ?? "";
                if (tag.Length == 0)
                    continue;

                // Duplicate tags are stored as "tag#2", "tag#3" and so on, taking the first free
                // number. Values are never overwritten, so every attribute read from the file is
                // kept.
                bool trung = chen.AttributeValues.ContainsKey(tag);
                // A suffixed tag can never match a block definition. It is always stored below as
                // a full override and is not counted as a missing definition.
                if (trung)
                {
                    int n = 2;
                    while (chen.AttributeValues.ContainsKey($"{tag}#{n}"))
                        n++;
                    tag = $"{tag}#{n}";
                    _soTheTrung++;
                }
                chen.AttributeValues[tag] = GiaTriThuocTinh(att);

                var (canh, canhDung, diem) = DocCanhLe(att.HorizontalAlignment, att.VerticalAlignment, att.InsertPoint, att.AlignmentPoint);
                (canh, canhDung) = DoiCanhTheoCoLat(DocCoLat(att.Mirror), canh, canhDung);
                double gocDo = att.Rotation * 180.0 / Math.PI;
                // An extrusion of (0, 0, -1) mirrors the attribute's OCS X axis. Negating X and
                // turning the angle into 180 minus the angle brings it into the block's XY plane.
                // For example, 30 degrees becomes 150.
                if (att.Normal.Z < 0 && Math.Abs(att.Normal.X) < 1e-6 && Math.Abs(att.Normal.Y) < 1e-6)
                {
                    diem = new Vec2(-diem.X, diem.Y);
                    gocDo = 180.0 - gocDo;
                }

                // The stored height is in block units, so the file height is divided by |ScaleY|.
                // A scale of about zero falls back to 1 to avoid dividing by zero.
                double tiLeY = Math.Abs(chen.ScaleY) > 1e-12 ? Math.Abs(chen.ScaleY) : 1.0;
                Vec2 viTri = chen.VeHeToaDoKhoi(diem);
                // The insert's own rotation is subtracted, so the stored angle is relative to the
                // block.
                double xoay = ChuanHoaGocDo(gocDo - chen.RotationRad * 180.0 / Math.PI);
                string kieu = att.Style?.Name ?? "";
                double heSoRong = att.WidthFactor > 0 ? att.WidthFactor : 1.0;
                TextMirror lat = DocCoLat(att.Mirror);
                bool an = att.Flags.HasFlag(ACadE.AttributeFlags.Hidden);
                Guid lop = doc.GetOrCreateLayer(TenLopTuTep(att.Layer?.Name)).Id;
                int mau = FromAcColor(att.Color);

                // With no matching definition there is nothing to compare against, so every
                // property is stored explicitly.
                if (trung || !dinhNghia.TryGetValue(tag, out var dn))
                {
                    if (!trung)
                        thieuDinhNghia++;
                    chen.AttributeOverrides[tag] = new AttributeOverride
                    {
                        Position = viTri,
                        Height = att.Height > 0 ? att.Height / tiLeY : CaoChuKetCau,
                        RotationDeg = xoay,
                        Justify = canh,
                        VerticalJustify = canhDung,
                        StyleName = kieu,
                        WidthFactor = heSoRong,
                        Mirror = lat,
                        Invisible = an,
                        LayerId = lop,
                        ColorIndex = mau,
                    };
                    continue;
                }

                var ghiDe = new AttributeOverride();
                // The tolerance grows with distance from the origin, so rounding in far-off
                // coordinates does not create a position override.
                if (Vec2.Distance(viTri, dn.Position) > 1e-6 * Math.Max(1.0, viTri.Length))
                    ghiDe.Position = viTri;
                double cao = att.Height > 0 ? att.Height / tiLeY : dn.Height;
                if (Math.Abs(cao - dn.Height) > 1e-9 * Math.Max(1.0, cao))
                    ghiDe.Height = cao;
                // Angles are compared after normalising their difference, so 359.9999999 and 0
                // count as equal.
                if (Math.Abs(ChuanHoaGocDo(xoay - dn.RotationDeg)) > 1e-7)
                    ghiDe.RotationDeg = xoay;
                if (canh != dn.Justify)
                    ghiDe.Justify = canh;
                if (canhDung != dn.VerticalJustify)
                    ghiDe.VerticalJustify = canhDung;
                if (!string.Equals(kieu, dn.StyleName, StringComparison.OrdinalIgnoreCase))
                    ghiDe.StyleName = kieu;
                if (Math.Abs(heSoRong - dn.WidthFactor) > 1e-9)
                    ghiDe.WidthFactor = heSoRong;
                if (lat != dn.Mirror)
                    ghiDe.Mirror = lat;
                if (an != dn.Invisible)
                    ghiDe.Invisible = an;
                if (lop != dn.LayerId)
                    ghiDe.LayerId = lop;
                if (mau != dn.ColorIndex)
                    ghiDe.ColorIndex = mau;

                // If nothing differs from the definition, any override left from earlier is
                // removed, so stale values do not outlive a re-import.
                if (ghiDe.Trong)
                    chen.AttributeOverrides.Remove(tag);
                else
                    chen.AttributeOverrides[tag] = ghiDe;
            }
        }
        return thieuDinhNghia;
    }

    // --- Ghi: thẻ thuộc tính của block reference --------------------------------

    private static void GhiThuocTinh(ACadE.Insert ins, CadBlockReference chen, ProjectDocument doc, ACadSharp.CadDocument cad)
    {
        if (!doc.Blocks.TryGetValue(chen.BlockName, out var khoi))
            return;

        // Existing attributes are cleared first, so exporting the same insert again does not
        // duplicate them.
        foreach (var cu in ins.Attributes.ToList())
            ins.Attributes.Remove(cu);

        double gocChen = chen.RotationRad * 180.0 / Math.PI;
        var dinhNghia = new Dictionary<string, CadAttributeDef>(StringComparer.OrdinalIgnoreCase);
        foreach (var def in khoi.Entities.OfType<CadAttributeDef>())
        {
            // Constant definitions and definitions with an empty tag never receive per-insert
            // attributes.
            if (!def.Constant && !string.IsNullOrEmpty(def.Tag))
                dinhNghia.TryAdd(def.Tag, def);
        }

        var canGhi = new List<CadAttributeDef>();
        foreach (var (tag, giaTri) in chen.AttributeValues)
        {
            // Tags that have a definition take their geometry from the definition merged with this
            // insert's overrides.
            if (dinhNghia.TryGetValue(tag, out var dn))
            {
                canGhi.Add(chen.ThuocTinhTheoBanChen(dn));
                continue;
            }

            // Tags without a definition, including "#n" duplicates, are written using only their
            // override. Missing fields fall back to defaults.
            if (!chen.AttributeOverrides.TryGetValue(tag, out var ghiDe))
                ghiDe = new AttributeOverride();
            canGhi.Add(new CadAttributeDef
            {
                Tag = TheTrongTep(chen, tag),
                DefaultValue = giaTri,
                LaGiaTriBanChen = true,
                Position = ghiDe.Position ?? Vec2.Zero,
                Height = ghiDe.Height ?? CaoChuKetCau,
                RotationDeg = ghiDe.RotationDeg ?? 0.0,
                Justify = ghiDe.Justify.GetValueOrDefault(),
                VerticalJustify = ghiDe.VerticalJustify.GetValueOrDefault(),
                StyleName = ghiDe.StyleName ?? "",
                WidthFactor = ghiDe.WidthFactor ?? 1.0,
                Mirror = ghiDe.Mirror.GetValueOrDefault(),
                Invisible = ghiDe.Invisible ?? !ghiDe.Position.HasValue,
                LayerId = ghiDe.LayerId ?? chen.LayerId,
                ColorIndex = ghiDe.ColorIndex ?? 256,
            });
        }

        foreach (var hien in canGhi)
        {
            Vec2 diem = chen.RaToaDoBanVe(hien.Position);
            Vec2 goc = chen.RaToaDoBanVe(hien.BaselineOrigin);
            ACadSharp.Tables.TextStyle? kieu = ResolveTextStyle(cad, hien.StyleName);
            LegacyEncoding bangMa = BangMaCuaKieu(doc, kieu != null ? hien.StyleName : null).Item1;
            string giaTri = hien.DefaultValue ?? "";
            // If the value cannot be represented in the style's legacy encoding, it is written as
            // Unicode text with a companion Unicode style instead. Without that, characters would
            // be lost.
            bool maHoaDuoc = LegacyVietnameseFont.CanEncode(giaTri, bangMa);
            if (!maHoaDuoc)
                kieu = KieuUnicodeDiKem(cad, kieu, string.IsNullOrWhiteSpace(hien.StyleName) ? "Standard" : hien.StyleName);

            var att = new ACadE.AttributeEntity
            {
                Tag = hien.Tag,
                Height = hien.Height * (Math.Abs(chen.ScaleY) > 1e-12 ? Math.Abs(chen.ScaleY) : 1.0),
                Rotation = (hien.RotationDeg + gocChen) * Math.PI / 180.0,
                WidthFactor = hien.WidthFactor > 0 ? hien.WidthFactor : 1.0,
                Mirror = GhiCoLat(hien.Mirror),
                Flags = (hien.Invisible ? ACadE.AttributeFlags.Hidden : 0)
                      | (hien.Verify ? ACadE.AttributeFlags.Verify : 0)
                      | (hien.Preset ? ACadE.AttributeFlags.Preset : 0),
                AttributeType = ACadE.AttributeType.SingleLine,
            };

            string chu = maHoaDuoc ? LegacyVietnameseFont.Encode(giaTri, bangMa) : giaTri;
            if (giaTri.Contains('\n'))
            {
                att.AttributeType = ACadE.AttributeType.MultiLine;
                // For multiline attributes the single-line Value holds only the first line. The
                // full text goes in the MText.
                att.Value = chu.Split('\n')[0];
                att.MText = new ACadE.MText(MTextFormat.ToExchange(chu))
                {
                    InsertPoint = new CSMath.XYZ(diem.X, diem.Y, 0.0),
                    Height = att.Height,
                };
                if (kieu != null)
                    att.MText.Style = kieu;
            }
            else
            {
                att.Value = chu;
            }

            // Alignment is written after the value and style are set, using the height and
            // rotation already in drawing units.
            var canhDung = GhiCanhLeCoLat(att, hien.Mirror, hien.Justify, hien.VerticalJustify, diem, goc, att.Height, att.Rotation * 180.0 / Math.PI);
            att.VerticalAlignment = (ACadE.TextVerticalAlignmentType)(short)canhDung;
            if (kieu != null)
                att.Style = kieu;

            string tenLop = doc.Layers.FirstOrDefault(l => l.Id == hien.LayerId)?.Name ?? "0";
            att.Layer = GetLayer(cad, tenLop);
            att.Color = ToAcColor(hien.ColorIndex);
            ins.Attributes.Add(att);
        }
    }

    // --- Ghi: ngữ cảnh tỉ lệ chú giải của vùng tô --------------------------------

    private static void DangKyTiLeChuGiaiGoc(ACadSharp.CadDocument cad, ACadE.Hatch vungTo, IEnumerable<double> tiLe)
    {
        if (_tiLeGocKhiGhi == null)
            return;

        // Scales are filtered to finite positive values, deduplicated and sorted. If none remain,
        // no context data is added.
        var ds = tiLe.Where(s => s > 0 && double.IsFinite(s)).Distinct().OrderBy(s => s).ToList();
        if (ds.Count == 0)
            return;

        var xd = vungTo.XDictionary ?? vungTo.CreateExtendedDictionary();
        var quanLy = new ACadObj.CadDictionary("AcDbContextDataManager");
        xd.Add(quanLy);
        var tiLeChuGiai = new ACadObj.CadDictionary("ACDB_ANNOTATIONSCALES");
        quanLy.Add(tiLeChuGiai);

        // The default context is scale 1.0 when present, otherwise the smallest scale.
        double macDinh = ds.Contains(1.0) ? 1.0 : ds[0];
        for (int i = 0; i < ds.Count; i++)
        {
            // These XRecords "*A1", "*A2" and so on are placeholders only. GhiNguCanhTiLeVungToDxf
            // later replaces their bodies in the written DXF text, matching them by handle.
            var giuCho = new ACadObj.XRecord("*A" + (i + 1).ToString(CultureInfo.InvariantCulture));
            tiLeChuGiai.Add(giuCho);
            _tiLeGocKhiGhi.Add(new TiLeGocCho(vungTo, giuCho, TimHoacThemTiLe(cad, ds[i]), ds[i], ds[i] == macDinh));
        }
    }

    private static ACadObj.Scale TimHoacThemTiLe(ACadSharp.CadDocument cad, double k)
    {
        static string So(double x) => x.ToString("0.########", CultureInfo.InvariantCulture);

        foreach (var co in cad.Scales)
        {
            // An existing scale is reused when its DrawingUnits/PaperUnits ratio matches k within
            // a relative tolerance. Entries with PaperUnits of 0 or less are skipped.
            if (co.PaperUnits > 0 && Math.Abs(co.DrawingUnits / co.PaperUnits - k) <= 1e-9 * Math.Max(1.0, k))
                return co;
        }

        // The name follows the ratio, for example k = 50 gives "1:50" and k = 0.5 gives "2:1". A
        // clash gives "1:50_2", then "1:50_3" and so on.
        string tenGoc = k >= 1 ? "1:" + So(k) : So(1 / k) + ":1";
        string ten = tenGoc;
        int n = 2;
        while (cad.Scales.Any(s => string.Equals(s.Name, ten, StringComparison.OrdinalIgnoreCase)))
        {
            ten = tenGoc + "_" + n;
            n++;
        }

        var moi = new ACadObj.Scale(ten) { PaperUnits = 1.0, DrawingUnits = k };
        cad.Scales.Add(moi);
        return moi;
    }

    private static void KhaiLopNguCanhVungTo(ACadSharp.CadDocument cad)
    {
        var ds = _tiLeGocKhiGhi;
        if (ds == null || ds.Count <= 0)
            return;

        // The class is only declared when there are placeholders to rewrite.
        cad.Classes.AddOrUpdate(new ACadSharp.Classes.DxfClass
        {
            CppClassName = "AcDbHatchScaleContextData",
            DxfName = LopNguCanhVungTo,
            ApplicationName = "ObjectDBX Classes",
            ProxyFlags = ACadSharp.Classes.ProxyFlags.EraseAllowed
                       | ACadSharp.Classes.ProxyFlags.CloningAllowed
                       | ACadSharp.Classes.ProxyFlags.DisablesProxyWarningDialog,
            IsAnEntity = false,
            ItemClassId = 499,
        });
    }

    /// <summary>
    /// Thay nội dung các XRECORD giữ chỗ trong tệp DXF đã ghi bằng dữ liệu ngữ cảnh vùng tô
    /// theo từng tỉ lệ, lấy góc, vòng biên và họ nét từ HATCH tương ứng trong cùng tệp.
    /// </summary>
    internal static void GhiNguCanhTiLeVungToDxf(string path)
    {
        static string H(ulong handle) => handle.ToString("X", CultureInfo.InvariantCulture);
        static double D(string chu) => double.Parse(chu.Trim(), CultureInfo.InvariantCulture);
        static int I(string chu) => int.Parse(chu.Trim(), CultureInfo.InvariantCulture);

        var ds = _tiLeGocKhiGhi;
        if (ds == null || ds.Count <= 0)
            return;

        var theoGiuCho = new Dictionary<string, TiLeGocCho>(StringComparer.OrdinalIgnoreCase);
        var vungToCan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in ds)
        {
            // Entries whose objects got no handle cannot be found in the file and are skipped.
            if (t.GiuCho.Handle != 0 && t.VungTo.Handle != 0 && t.TiLe.Handle != 0)
            {
                theoGiuCho[H(t.GiuCho.Handle)] = t;
                vungToCan.Add(H(t.VungTo.Handle));
            }
        }
        if (theoGiuCho.Count == 0)
            return;

        byte[] tep = File.ReadAllBytes(path);
        // A UTF-8 BOM is detected here so it can be written back unchanged.
        bool coBom = tep.Length >= 3 && tep[0] == 0xEF && tep[1] == 0xBB && tep[2] == 0xBF;
        var utf8 = new UTF8Encoding(false);
        string noiDung = utf8.GetString(tep, coBom ? 3 : 0, tep.Length - (coBom ? 3 : 0));
        // The original line ending is kept for every line that is written out.
        string xuongDong = noiDung.Contains("\r\n") ? "\r\n" : "\n";
        string[] dong = noiDung.Split('\n');
        for (int i = 0; i < dong.Length; i++)
        {
            if (dong[i].EndsWith('\r'))
                dong[i] = dong[i][..^1];
        }
        // A trailing newline leaves an empty last element, which is not part of any group pair.
        int soDong = dong.Length != 0 && dong[^1].Length == 0 ? dong.Length - 1 : dong.Length;

        // Lượt 1: đọc góc, cờ vòng biên và họ nét của các HATCH cần ghi ngữ cảnh.
        var hatchTho = new Dictionary<string, HatchTho>(StringComparer.OrdinalIgnoreCase);
        HatchTho? dangDoc = null;
        bool trongNet = false;
        bool trongVong = false;
        // DXF is read as group-code/value line pairs, so w always points to a code line.
        for (int w = 0; w + 1 < soDong; w += 2)
        {
            string ma = dong[w].Trim();
            string gt = dong[w + 1];
            if (ma == "0")
            {
                dangDoc = null;
                // A HATCH is only recognised when its handle (group 5) directly follows the "0
                // HATCH" pair.
                if (gt.Trim() == "HATCH" && w + 3 < soDong && dong[w + 2].Trim() == "5" && vungToCan.Contains(dong[w + 3].Trim()))
                {
                    dangDoc = new HatchTho();
                    hatchTho[dong[w + 3].Trim()] = dangDoc;
                    trongNet = false;
                    trongVong = false;
                }
                continue;
            }
            if (dangDoc == null)
                continue;

            switch (ma)
            {
                // Group 91 opens the boundary loops and 75 closes them. Group 92 loop flags are
                // only collected between the two.
                case "91":
                    trongVong = true;
                    break;
                case "92":
                    if (trongVong)
                        dangDoc.CoVong.Add(I(gt));
                    break;
                case "75":
                    trongVong = false;
                    break;
                case "52":
                    dangDoc.GocDo = D(gt);
                    break;
                case "78":
                    // Group 78 opens the pattern lines. Group 53 starts a new row, and 43 to 46
                    // and 49 fill the row last started.
                    trongNet = true;
                    break;
                case "53":
                    if (trongNet)
                        dangDoc.HoNet.Add(new double[] { D(gt), 0, 0, 0, 0 });
                    break;
                case "43":
                    if (trongNet && dangDoc.HoNet.Count > 0)
                        dangDoc.HoNet[^1][1] = D(gt);
                    break;
                case "44":
                    if (trongNet && dangDoc.HoNet.Count > 0)
                        dangDoc.HoNet[^1][2] = D(gt);
                    break;
                case "45":
                    if (trongNet && dangDoc.HoNet.Count > 0)
                        dangDoc.HoNet[^1][3] = D(gt);
                    break;
                case "46":
                    if (trongNet && dangDoc.HoNet.Count > 0)
                        dangDoc.HoNet[^1][4] = D(gt);
                    break;
                case "49":
                    // Each 49 dash length is appended, so a row holds 5 + (number of dashes)
                    // values.
                    if (trongNet && dangDoc.HoNet.Count > 0)
                        dangDoc.HoNet[^1] = [.. dangDoc.HoNet[^1], D(gt)];
                    break;
                // These codes come after the pattern data, so later 53 or 49 values are not read
                // as pattern lines.
                case "98":
                case "47":
                case "1001":
                    trongNet = false;
                    break;
            }
        }

        // Lượt 2: chép lại tệp, thay thân các XRECORD giữ chỗ bằng ngữ cảnh vùng tô.
        var ra = new StringBuilder(noiDung.Length + theoGiuCho.Count * ToiDaDoanMotCanh);
        void Ghi(string maNhom, string giaTri) => ra.Append(maNhom).Append(xuongDong).Append(giaTri).Append(xuongDong);
        // Group codes are right-aligned to width 3, like the other lines in the file.
        void G(int maNhom, string giaTri) => Ghi(maNhom.ToString(CultureInfo.InvariantCulture).PadLeft(3), giaTri);
        void GI(int maNhom, long giaTri) => G(maNhom, giaTri.ToString(CultureInfo.InvariantCulture));
        void GD(int maNhom, double giaTri)
        {
            string so = giaTri.ToString("R", CultureInfo.InvariantCulture);
            // "R" formats whole numbers as, for example, "1". Adding ".0" keeps the value written
            // as a real number.
            G(maNhom, so.Contains('.') || so.Contains('E') ? so : so + ".0");
        }

        TiLeGocCho? dangThay = null;
        bool daThay = false;
        for (int w = 0; w + 1 < soDong; w += 2)
        {
            string maGoc = dong[w];
            string gt = dong[w + 1];
            string ma = maGoc.Trim();
            if (ma == "0")
            {
                dangThay = null;
                // A placeholder is rewritten only when its hatch was found in the first pass.
                // Otherwise it is copied unchanged.
                if (gt.Trim() == "XRECORD" && w + 3 < soDong && dong[w + 2].Trim() == "5"
                    && theoGiuCho.TryGetValue(dong[w + 3].Trim(), out var cho)
                    && hatchTho.ContainsKey(H(cho.VungTo.Handle)))
                {
                    dangThay = cho;
                    daThay = false;
                    // The object type line becomes the hatch context class, and the handle and
                    // owner lines after it are copied as they are.
                    Ghi(maGoc, LopNguCanhVungTo);
                }
                else
                {
                    Ghi(maGoc, gt);
                }
            }
            else if (dangThay == null)
            {
                Ghi(maGoc, gt);
            }
            else if (ma != "100" && !daThay)
            {
                Ghi(maGoc, gt);
            }
            else if (!daThay)
            {
                daThay = true;
                var ht = hatchTho[H(dangThay.VungTo.Handle)];
                double k = dangThay.K;

                G(100, "AcDbObjectContextData");
                GI(70, 4);
                // A MacDinh value of null is written as default.
                GI(290, dangThay.MacDinh != false ? 1 : 0);
                G(100, "AcDbAnnotScaleObjectContextData");
                G(340, H(dangThay.TiLe.Handle));
                G(100, "AcDbHatchObjectContextData");
                GI(78, ht.HoNet.Count);
                foreach (double[] net in ht.HoNet)
                {
                    GD(53, net[0]);
                    // Pattern offsets and dash lengths are multiplied by the scale while angles
                    // stay the same. For example, with k = 50 a dash of 0.2 becomes 10.
                    GD(43, net[1] * k);
                    GD(44, net[2] * k);
                    GD(45, net[3] * k);
                    GD(46, net[4] * k);
                    GI(79, net.Length - 5);
                    for (int i = 5; i < net.Length; i++)
                        GD(49, net[i] * k);
                }
                GD(40, k);
                double gocRad = ht.GocDo * Math.PI / 180.0;
                // The pattern angle is written as a unit direction vector. For example, 90 degrees
                // gives (0, 1, 0).
                GD(10, Math.Cos(gocRad));
                GD(20, Math.Sin(gocRad));
                GD(30, 0.0);
                GI(90, ht.CoVong.Count);
                foreach (int coVong in ht.CoVong)
                {
                    // Each loop flag is written together with a 290 value of 1.
                    GI(90, coVong);
                    GI(290, 1);
                }
            }
        }

        byte[] ketQua = utf8.GetBytes(ra.ToString());
        // File.Create truncates the file, so the whole rewritten text replaces the old content.
        using (var fs = File.Create(path))
        {
            if (coBom)
                fs.Write(new byte[] { 0xEF, 0xBB, 0xBF });
            fs.Write(ketQua);
        }
    }

    private sealed partial class HatchTho
    {
        public double GocDo;
        public List<int> CoVong = new();
        /// <summary>
        /// Each row holds angle, base x and y, offset x and y, and then the dash lengths.
        /// </summary>
        public List<double[]> HoNet = new();   // mỗi dòng nét: góc, gốc (x, y), độ dời (x, y), rồi các đoạn gạch
    }

}
