/*
 * Writes the active construct to a DWG or DXF file through ACadSharp, and reads such a file back
 * into it. Export builds a fresh CadDocument: units, xref blocks, then linetypes, layers, styles
 * and block records, and only then the entities. It writes that to a temporary file and, for DXF,
 * rewrites the text in several passes. It then commits the file atomically and saves the AEC
 * side-car beside it. Both directions keep per-call state in fields that are created at the start
 * and cleared in a finally block. Import turns the tallies gathered in those fields into warnings
 * before loading any external references it found.
 */
using System.Globalization;
using System.Text;
using ACadSharp;
using ACadSharp.IO;
using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Styles;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Text;
namespace GalbeLix.IO.Dwg;

/// <summary>
/// Bộ trao đổi DWG/DXF dựa trên thư viện ACadSharp (Tier A),
/// kèm side-car AEC để vòng khứ-hồi giữ nguyên cấu kiện thông minh.
/// </summary>
public sealed partial class ACadSharpDwgExchange : IDwgExporter, IDwgImporter
{
    /// <summary>
    /// Chèn khối chuyển sắc (mã nhóm 450–470) vào từng HATCH của tệp DXF đã ghi, tìm theo tay cầm
    /// của hatch; giữ nguyên BOM và kiểu xuống dòng của tệp.
    /// </summary>
    internal static void ChenChuyenSacVaoDxf(string path, CadDocument cad)
    {
        // Keys are the hex text of each hatch handle, which is how group code 5 carries the handle
        // in DXF; the comparison ignores case so either letter case matches.
        var theoTayCam = new Dictionary<string, ACadSharp.Entities.HatchGradientPattern>(StringComparer.OrdinalIgnoreCase);
        foreach (var hatch in cad.Entities.OfType<ACadSharp.Entities.Hatch>())
        {
            var cs = hatch.GradientColor;
            // Only enabled gradients with at least two colour stops and a nonzero handle are
            // patched; every other hatch is left exactly as the writer produced it.
            if (cs != null && cs.Enabled && cs.Colors.Count >= 2 && hatch.Handle != 0)
                theoTayCam[hatch.Handle.ToString("X", CultureInfo.InvariantCulture)] = cs;
        }
        // With nothing to insert, the file is not read or rewritten at all.
        if (theoTayCam.Count == 0) return;

        byte[] byteTep = System.IO.File.ReadAllBytes(path);
        bool coBom = byteTep.Length >= 3 && byteTep[0] == 0xEF && byteTep[1] == 0xBB && byteTep[2] == 0xBF;
        var utf8 = new UTF8Encoding(false);
        string noiDung = utf8.GetString(byteTep, coBom ? 3 : 0, byteTep.Length - (coBom ? 3 : 0));
        // A single CRLF anywhere makes the whole output use CRLF, so mixed endings come out
        // uniform.
        string xuongDong = noiDung.Contains("\r\n") ? "\r\n" : "\n";
        string[] dong = noiDung.Split('\n');
        for (int t = 0; t < dong.Length; t++)
        {
            // The trailing carriage return is stripped so codes compare cleanly; Ghi then re-adds
            // the chosen line ending.
            if (dong[t].EndsWith('\r')) dong[t] = dong[t].Substring(0, dong[t].Length - 1);
        }

        var ra = new StringBuilder(noiDung.Length + theoTayCam.Count * 256);
        void Ghi(string ma, string giaTri) => ra.Append(ma).Append(xuongDong).Append(giaTri).Append(xuongDong);

        bool trongHatch = false;
        ACadSharp.Entities.HatchGradientPattern? canChen = null;
        int soHatGiong = -1;
        bool daChen = false;
        // An empty last element, left by the file's final newline, is not treated as a line, so
        // the loop below walks code/value pairs.
        int soDong = dong.Length != 0 && dong[dong.Length - 1].Length == 0 ? dong.Length - 1 : dong.Length;
        for (int i = 0; i + 1 < soDong; i += 2)
        {
            string maGoc = dong[i];
            string giaTriGoc = dong[i + 1];
            // Every pair is copied before it is examined, so an inserted block lands after the
            // pair that triggers it.
            Ghi(maGoc, giaTriGoc);
            string ma = maGoc.Trim();
            string giaTri = giaTriGoc.Trim();
            // Group code 0 starts a new entity, so all per-hatch state resets and only entities
            // named HATCH are tracked.
            if (ma == "0")
            {
                trongHatch = giaTri == "HATCH";
                canChen = null;
                soHatGiong = -1;
                daChen = false;
            }
            else if (trongHatch && !daChen)
            {
                if (ma == "5" && canChen == null && theoTayCam.TryGetValue(giaTri, out var cs))
                {
                    canChen = cs;
                }
                else if (canChen != null)
                {
                    // Code 98 is the seed-point count. When it is 0 the block goes straight after
                    // it; otherwise the count is stored and the seeds that follow are counted
                    // down.
                    if (ma == "98" && soHatGiong < 0
                        && int.TryParse(giaTri, NumberStyles.Integer, CultureInfo.InvariantCulture, out int so))
                    {
                        soHatGiong = so;
                        if (so == 0)
                        {
                            ChenKhoi(Ghi, canChen);
                            daChen = true;
                        }
                    }
                    else if (soHatGiong > 0 && ma == "20")
                    {
                        soHatGiong--;
                        if (soHatGiong <= 0)
                        {
                            if (i + 3 < soDong && dong[i + 2].Trim() == "30")
                            {
                                Ghi(dong[i + 2], dong[i + 3]);
                                // Skips the 30 pair that was just written, so it is not copied
                                // twice.
                                i += 2;
                            }
                            ChenKhoi(Ghi, canChen);
                            daChen = true;
                        }
                    }
                }
            }
        }

        // The text is re-encoded without a BOM, and one is prepended only if the input had it.
        // File.Create truncates the old content.
        byte[] raByte = utf8.GetBytes(ra.ToString());
        using (var fs = System.IO.File.Create(path))
        {
            if (coBom) fs.Write(new byte[] { 0xEF, 0xBB, 0xBF });
            fs.Write(raByte);
        }
    }

    /// <summary>
    /// Round-trip formatting keeps full precision; integral values get ".0" (90 → "90.0"), while
    /// exponent forms are left unchanged.
    /// </summary>
    private static string SoDxfChuyenSac(double x)
    {
        string s = x.ToString("R", CultureInfo.InvariantCulture);
        if (!s.Contains('.') && !s.Contains('E')) return s + ".0";
        return s;
    }

    /// <summary>
    /// Writes the gradient fields in a fixed order: the flags, angle, shift, single-colour flag,
    /// tint and stop count, then value, ACI and true colour for each stop, and finally the name,
    /// which defaults to LINEAR.
    /// </summary>
    private static void ChenKhoi(Action<string, string> ghi, ACadSharp.Entities.HatchGradientPattern cs)
    {
        ghi("450", "1");
        ghi("451", "0");
        ghi("460", SoDxfChuyenSac(cs.Angle));
        ghi("461", SoDxfChuyenSac(cs.Shift));
        ghi("452", cs.IsSingleColorGradient ? "1" : "0");
        ghi("462", SoDxfChuyenSac(cs.ColorTint));
        ghi("453", cs.Colors.Count.ToString(CultureInfo.InvariantCulture));
        foreach (var c in cs.Colors)
        {
            var (aci, rgb) = AciVaRgbChuyenSac(c.Color);
            ghi("463", SoDxfChuyenSac(c.Value));
            ghi("63", aci.ToString(CultureInfo.InvariantCulture));
            ghi("421", rgb.ToString(CultureInfo.InvariantCulture));
        }
        ghi("470", cs.Name ?? "LINEAR");
    }

    private static (int Aci, int Rgb) AciVaRgbChuyenSac(ACadSharp.Color mau)
    {
        if (mau.IsTrueColor)
        {
            // Packs the colour as 0xRRGGBB, e.g. R=255, G=128, B=0 gives 16711680 + 32768 + 0 =
            // 16744448; the ACI is the nearest palette entry.
            int rgb = mau.R << 16 | mau.G << 8 | mau.B;
            return (MauHienThi.AciGanNhat(rgb), rgb);
        }
        // An index outside 1–255 falls back to ACI 7, and its palette RGB is packed the same way.
        int aci = mau.Index < 1 || mau.Index > 255 ? 7 : mau.Index;
        var (r, g, b) = AciPalette.Rgb(aci);
        return (aci, r << 16 | g << 8 | b);
    }

    internal static (TextJustify, TextVerticalJustify) DoiCanhTheoCoLat(TextMirror co, TextJustify ngang, TextVerticalJustify doc)
        => TextMirrorCanhLe.DoiTheoCoLat(co, ngang, doc);

    private static TextVerticalJustify GhiCanhLeCoLat(ACadSharp.Entities.TextEntity te, TextMirror co, TextJustify ngang,
        TextVerticalJustify doc, Vec2 neo, Vec2 chanChu, double caoChu, double gocDeg)
    {
        // A mirrored text gets its justification swapped, and its baseline origin is recomputed
        // from the anchor with the new vertical justification. The returned value is the vertical
        // justification actually written.
        if (co != TextMirror.None)
        {
            (ngang, doc) = DoiCanhTheoCoLat(co, ngang, doc);
            chanChu = doc.BaselineOrigin(neo, caoChu, gocDeg, 0d);
        }
        GhiCanhLe(te, ngang, doc, neo, chanChu);
        return doc;
    }

    public string Name => "ACadSharp (Tier A)";

    // ---------------- GHI LẠI -------------------------------------------------

    /// <summary>
    /// Ghi cấu kiện đang mở ra DWG/DXF, bọc qua <see cref="KhoaDauThapPhan.Ghi"/>.
    /// </summary>
    public void ExportActiveConstruct(ProjectDocument doc, string path, StyleLibrary? styles = null)
    {
        KhoaDauThapPhan.Ghi(() => ExportActiveConstructCore(doc, path, styles));
    }

    private void ExportActiveConstructCore(ProjectDocument doc, string path, StyleLibrary? styles)
    {
        // Warnings are reset for every export. The skip tally counts occurrences per label and is
        // reported as one line sorted by count, e.g. "A ×3, B ×1" with total 4.
        doc.ExportWarnings.Clear();
        _boQuaKhiGhi = new(StringComparer.Ordinal);
        try
        {
            GhiTepCore(doc, path, styles);
            if (_boQuaKhiGhi.Count > 0)
            {
                string ke = string.Join(", ",
                    _boQuaKhiGhi.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} ×{kv.Value}"));
                doc.ExportWarnings.Add($"Bỏ {_boQuaKhiGhi.Values.Sum()} vật không ghi được vào tệp ({ke}) — phần còn lại của bản vẽ đã ghi đủ. "
                    + "Bản vẽ trong ZalleTia vẫn giữ nguyên các vật này.");
            }
        }
        finally
        {
            // Clearing the per-write fields even on failure keeps one export's state from leaking
            // into the next call.
            _boQuaKhiGhi = null;
            _xrefKhiGhi = null;
            _bangGocKhiGhi = null;
            _tiLeGocKhiGhi = null;
        }
    }

    private void GhiTepCore(ProjectDocument doc, string path, StyleLibrary? styles)
    {
        // The stopwatch exists only when NhipGhi is set; each phase reports its elapsed
        // milliseconds and restarts the timer.
        var nho = NhipGhi == null ? null : System.Diagnostics.Stopwatch.StartNew();
        var cad = new CadDocument();
        string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        TraLaiDonViNguon(cad, doc);
        _xrefKhiGhi = DungKhoiXref(cad, doc, emitName: ext == ".dxf");
        // The angle and scale lists are only collected for DXF, because only the DXF text passes
        // below use them.
        _bangGocKhiGhi = ext == ".dxf" ? new List<BangGocCho>() : null;
        _tiLeGocKhiGhi = ext == ".dxf" ? new List<TiLeGocCho>() : null;

        // Đưa cài đặt ẩn hiện (VISRETAIN) của bản vẽ vào tệp cùng đợt ghi.
        if (cad.Header != null) cad.Header.RetainXRefDependentVisibilitySettings = doc.VisRetain;

        GhiKieuNet(cad, doc);
        EnsureLayers(cad, doc);
        EnsureTextStyles(cad, doc);
        EnsureDimStyles(cad, doc);
        GhiKieuBang(cad, doc);
        EnsureBlockRecords(cad, doc);

        var fingerprints = new List<string>();
        var aecIndex = AecPlanIndex.Build(doc);
        // One source entity can yield several ACadSharp entities, and each is put on its source
        // layer, or on "0" when no layer matches. Fingerprints are taken only for AEC entities,
        // and null ones are dropped.
        foreach (var e in doc.ModelEntities.Concat(OngDungQuaTang.BongTrenTangDangMo(doc)))
        {
            string layerName = doc.Layers.FirstOrDefault(l => l.Id == e.LayerId)?.Name ?? "0";
            bool aec = IsAecEntity(e);
            foreach (var ace in ToAcEntities(e, doc, cad, aecIndex))
            {
                ace.Layer = GetLayer(cad, layerName);
                cad.Entities.Add(ace);
                if (aec)
                {
                    var fp = Fingerprint(ace);
                    if (fp != null) fingerprints.Add(fp);
                }
            }
        }

        if (nho != null) { NhipGhi!("dựng tài liệu ACadSharp", nho.Elapsed.TotalMilliseconds); nho.Restart(); }

        // Ghi vào tệp tạm rồi chốt sang tệp đích (xem AtomicFile): lỗi giữa chừng không làm mất
        // tệp đích cũ. Side-car luôn ghi ở path cuối.
        string tam = AtomicFile.TenTamCho(path);
        try
        {
            var xref = _xrefKhiGhi!;
            // A positive count means the block graph holds dynamic blocks, so the writers are
            // asked to include dynamic block data.
            int canKhai = GanDoThiKhoiDong(doc, cad);
            if (ext == ".dxf")
            {
                KhaiLopBangGoc(cad);
                KhaiLopNguCanhVungTo(cad);
                // With xref blocks, $VISRETAIN is written explicitly and the temporary block names
                // are renamed in the file afterwards.
                if (xref.KhoiTheoTienTo.Count > 0)
                {
                    var cfgXref = new DxfWriterConfiguration();
                    cfgXref.AddHeaderVariable("$VISRETAIN");
                    // Chỉ ghi dữ liệu khối động khi đồ thị thực sự có khối động tham số.
                    cfgXref.WriteDynamicBlockData = canKhai > 0;
                    DxfWriter.Write(tam, cad, false, cfgXref);
                    DoiTenTamTrongDxf(tam, xref.TenTam);
                }
                else if (canKhai > 0)
                {
                    var cfg = new DxfWriterConfiguration();
                    cfg.WriteDynamicBlockData = true;
                    DxfWriter.Write(tam, cad, false, cfg);
                }
                else DxfWriter.Write(tam, cad);
                // Each pass reads and rewrites the temporary file in turn. All of them finish
                // before the commit, so the destination only ever sees the finished text.
                if (canKhai > 0) VaNhomGiaTriThanhPhanViTriDxf(tam);
                ChenChuyenSacVaoDxf(tam, cad);
                VaCungKichThuocDxf(tam, cad);
                DoiBangGocTrongDxf(tam, cad);
                GhiNguCanhTiLeVungToDxf(tam);
                MaHoaKyTuNgoaiBmpTrongDxf(tam);
            }
            else
            {
                if (canKhai > 0)
                {
                    var cfg = new DwgWriterConfiguration();
                    cfg.WriteDynamicBlockData = true;
                    DwgWriter.Write(tam, cad, cfg);
                }
                else DwgWriter.Write(tam, cad);
            }

            // Xref warnings are added only after the write has succeeded.
            doc.ExportWarnings.AddRange(xref.CanhBao);
            if (nho != null) { NhipGhi!("thư viện ghi ra byte", nho.Elapsed.TotalMilliseconds); nho.Restart(); }
            // Without a style library, the session styles are tried; any problem is reported into
            // the export warnings.
            var side = AecSideCar.FromDocument(doc, styles ?? AecSideCar.TrySessionStyles(doc.ExportWarnings));
            side.GeometryFingerprints = fingerprints;
            if (SoTenLopGocRaTep.TryGetValue(cad, out var soTenLop) && soTenLop.Count > 0)
                side.TenLopGoc = new Dictionary<string, string>(soTenLop);
            // The side-car is prepared before the commit but saved after it, so a side-car failure
            // leaves the committed drawing intact.
            AecSideCar.DoChoGhiBesideDwg(path);
            AtomicFile.ChotTepTam(tam, path);
            // side-car ghi SAU tệp DWG: tệp phụ lỗi thì DWG vẫn đúng.
            side.SaveBesideDwg(path);
        }
        catch
        {
            // On any failure the temporary file is deleted and the exception rethrown, so the old
            // destination file is kept.
            AtomicFile.XoaTepTam(tam);
            throw;
        }

        if (nho != null) NhipGhi!("ghi tệp kèm (side-car)", nho.Elapsed.TotalMilliseconds);
    }

    public void ImportIntoActiveConstruct(ProjectDocument doc, string path, StyleLibrary? styles = null)
    {
        // The import tallies are fresh for every call and are set to null in finally, whether the
        // import succeeds or throws.
        _mauLaLucNhap = new(StringComparer.Ordinal);
        _ghiChuAnhLucNhap = new(StringComparer.Ordinal);
        _banChenCoThuocTinh = new();
        _tiLeChuGiaiLucNhap = new();
        List<CadXref> load;
        try
        {
            // Với DXF, quét trước bảng tỉ lệ chú giải của tệp nguồn.
            _tiLeGocLucNhap = string.Equals(System.IO.Path.GetExtension(path), ".dxf", StringComparison.OrdinalIgnoreCase)
                ? ACadSharpDwgExchange.QuetTiLeChuGiaiDxf(path) : null;
            load = NhapVaoCauKienDangMo(doc, path, styles);

            // Each unsupported case becomes one warning, most frequent first.
            foreach (var (gp, n) in _ghiChuAnhLucNhap.OrderByDescending(kv => kv.Value))
                doc.ImportWarnings.Add($"{n} {gp} — ZalleTia chưa có mô hình cho trường hợp này.");
            if (_mauLaLucNhap.Count > 0)
            {
                string ke = string.Join(", ", _mauLaLucNhap.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key}×{kv.Value}"));
                doc.ImportWarnings.Add($"{_mauLaLucNhap.Values.Sum()} vùng tô dùng mẫu mà tệp không kèm định nghĩa nét ({ke}) — "
                    + "đang vẽ TẠM bằng gạch chéo thưa đứt quãng; ghi lại tệp vẫn giữ nguyên tên mẫu.");
            }
        }
        finally
        {
            _tiLeChuGiaiLucNhap = null;
            _tiLeGocLucNhap = null;
            _mauLaLucNhap = null;
            _ghiChuAnhLucNhap = null;
            _tenLopGocLucNhap = null;
            _banChenCoThuocTinh = null;
            _kieuDaoDxfLucNhap = null;
        }

        // External references are resolved only after the import state is cleared. A failed load
        // adds a warning only when it carries an error message.
        if (load.Count > 0)
        {
            XrefLoader.Install();
            foreach (var xr in load)
            {
                if (!XrefResolver.Load(doc, xr))
                {
                    string? loi = xr.LoadError;
                    if (loi != null)
                        doc.ImportWarnings.Add("Tham chiếu ngoài '" + XBindCommand.DeriveBlockName(xr) + "': " + loi);
                }
            }
        }
    }
}
