using CSMath;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using AcBlockRecord = ACadSharp.Tables.BlockRecord;
using BlockTypeFlags = ACadSharp.Blocks.BlockTypeFlags;

namespace GalbeLix.IO.Dwg;

// Tham chiếu ngoài (XREF): khối tham chiếu khi ghi, đọc khối tham chiếu và tên phụ thuộc khi nhập.
public sealed partial class ACadSharpDwgExchange
{
    /// <summary>
    /// Một khối tham chiếu ngoài cho mỗi tệp nền mà bản vẽ tham chiếu (theo tiền tố tên tệp), nhớ khối của
    /// từng tham chiếu để <see cref="XrefRaInsert"/> chèn. <paramref name="emitName"/>: lượt ghi DXF.
    /// </summary>
    private static XrefKhiGhi DungKhoiXref(ACadSharp.CadDocument cad, ProjectDocument doc, bool emitName)
    {
        var ke = new XrefKhiGhi { Doc = doc, LaDxf = emitName };
        var a = new CtxXref
        {
            ke = ke,
            duongTheoTienTo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            cad = cad,
            doc = doc,
        };
        foreach (var xr in doc.ModelEntities.OfType<CadXref>())
        {
            string duong = xr.Path.Trim().Trim('"');
            if (duong.Length == 0)
            {
                ke.CanhBao.Add("Một tham chiếu ngoài không có đường dẫn — không ghi ra tệp.");
                continue;
            }
            string tienTo = XBindCommand.DeriveBlockName(xr);
            ke.KhoiCuaXref[xr] = KhoiXref(tienTo, duong, xr.IsOverlay, ref a);
            ke.TienToDaGiai.Add(tienTo);
        }
        return ke;
    }

    /// <summary>Bản chèn khối tham chiếu của một XREF (điểm chèn, tỉ lệ đều, góc xoay).</summary>
    private static IEnumerable<ACadSharp.Entities.Entity> XrefRaInsert(CadXref xref, ACadSharp.CadDocument cad)
    {
        if (_xrefKhiGhi is not { } ke || !ke.KhoiCuaXref.TryGetValue(xref, out var ten) || !cad.BlockRecords.Contains(ten))
        {
            DemVao(_boQuaKhiGhi, "XREF");
            yield break;
        }
        double k = xref.Scale > 0 ? xref.Scale : 1.0;
        yield return new ACadSharp.Entities.Insert(cad.BlockRecords[ten])
        {
            InsertPoint = new XYZ(xref.Insertion.X, xref.Insertion.Y, 0),
            XScale = k,
            YScale = k,
            ZScale = k,
            Rotation = xref.RotationRad,
        };
    }

    /// <summary>
    /// Tên khối tệp nhận được cho tiền tố tham chiếu: ký tự không hợp lệ thay '_'; trùng khối của tệp hoặc của
    /// bản vẽ thì thêm "_2", "_3"…
    /// </summary>
    private static string TenKhoiXrefHopLe(string ten, ACadSharp.CadDocument cad, ProjectDocument doc)
    {
        string goc = TenLopRaTep(ten);
        if (goc == "0" || goc.StartsWith('*')) goc = "Xref";
        string kq = goc;
        for (int n = 2; cad.BlockRecords.Contains(kq) || doc.Blocks.ContainsKey(kq); n++)
            kq = goc + "_" + n;
        return kq;
    }

    /// <summary>Hai đường dẫn trỏ cùng một tệp (so đường dẫn đầy đủ, không phân biệt hoa thường).</summary>
    private static bool CungDuong(string a, string b)
    {
        static string Day(string p)
        {
            try { return Path.GetFullPath(p.Trim().Trim('"')); }
            catch (Exception) { return p.Trim(); }
        }
        return string.Equals(Day(a), Day(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Thay các tên tạm trong tệp DXF đã ghi bằng tên thật (khớp nguyên giá trị của cặp mã/giá trị).</summary>
    private static void DoiTenTamTrongDxf(string path, Dictionary<string, string> tenTam)
    {
        if (tenTam.Count == 0) return;
        var (dong, soDong, coBom, xuongDong) = DocDongDxf(path);
        bool doi = false;
        for (int i = 1; i < soDong; i += 2)
        {
            if (tenTam.TryGetValue(dong[i].Trim(), out var that))
            {
                dong[i] = that;
                doi = true;
            }
        }
        if (doi) GhiDongDxf(path, dong, soDong, coBom, xuongDong);
    }

    // ── Nhập ────────────────────────────────────────────────────────────
    private static bool LaKhoiXref(AcBlockRecord block) =>
        block.Flags.HasFlag(BlockTypeFlags.XRef) || block.Flags.HasFlag(BlockTypeFlags.XRefOverlay);

    /// <summary>Khối thuộc một tham chiếu ngoài (cờ phụ thuộc XREF, hoặc tên dạng "XREF|KHỐI").</summary>
    private static bool LaKhoiPhuThuocXref(AcBlockRecord block) =>
        block.Flags.HasFlag(BlockTypeFlags.XRefDependent) || block.Name.IndexOf('|') > 0;

    /// <summary>Các khối tham chiếu ngoài của tệp theo tên khối: tiền tố ZalleTia (tên tệp nền), đường dẫn, phủ (overlay).</summary>
    private static Dictionary<string, XrefTrongTep> DocXrefTrongTep(ACadSharp.CadDocument cad)
    {
        var kq = new Dictionary<string, XrefTrongTep>(StringComparer.OrdinalIgnoreCase);
        foreach (var b in cad.BlockRecords)
        {
            if (!LaKhoiXref(b)) continue;
            string duong = (b.BlockEntity?.XRefPath ?? "").Trim().Trim('"');
            // Cùng cách đặt tiền tố như XBindCommand.DeriveBlockName: tên tệp nền bỏ đuôi (và ".zalletia").
            string tienTo = Path.GetFileNameWithoutExtension(Path.GetFileName(duong));
            if (tienTo.EndsWith(".zalletia", StringComparison.OrdinalIgnoreCase)) tienTo = tienTo[..^".zalletia".Length];
            if (tienTo.Length == 0) tienTo = b.Name;
            kq[b.Name] = new XrefTrongTep(tienTo, duong, b.Flags.HasFlag(BlockTypeFlags.XRefOverlay));
        }
        return kq;
    }

    /// <summary>Tên phụ thuộc tham chiếu "KHỐI|TÊN" đổi tiền tố khối trong tệp sang tiền tố ZalleTia của tham chiếu ấy.</summary>
    private static string TenPhuThuocTuTep(string ten, Dictionary<string, XrefTrongTep> xrefTrongTep)
    {
        int k = ten.IndexOf('|');
        if (k <= 0 || k == ten.Length - 1 || !xrefTrongTep.TryGetValue(ten[..k], out var xr)) return ten;
        return xr.TenRennobex + ten[k..];
    }

    /// <summary>Kiểu nét phụ thuộc tham chiếu đã nhận (tên "KHỐI|KIỂU") đổi sang tiền tố ZalleTia.</summary>
    private static void DoiTenKieuNetPhuThuoc(ProjectDocument doc, ACadSharp.CadDocument cad, Dictionary<string, XrefTrongTep> xrefTrongTep)
    {
        if (xrefTrongTep.Count == 0) return;
        foreach (var lt in cad.LineTypes)
        {
            string moi = TenPhuThuocTuTep(lt.Name, xrefTrongTep);
            if (string.Equals(moi, lt.Name, StringComparison.Ordinal) || !doc.Linetypes.Types.Remove(lt.Name, out var def)) continue;
            def.Name = moi;
            doc.Linetypes.Types[moi] = def;
        }
    }

    /// <summary>Bản chèn khối tham chiếu của tệp → XREF của bản vẽ (đường dẫn, phủ, điểm chèn, tỉ lệ, góc).</summary>
    private static CadXref MapXrefInsert(ACadSharp.Entities.Insert ins, XrefTrongTep xr, Guid layerId, Guid levelId, ProjectDocument doc)
    {
        double k = Math.Abs(ins.XScale);
        return new CadXref
        {
            Path = xr.Duong,
            IsOverlay = xr.Phu,
            Insertion = new GalbeLix.Core.Geometry.Vec2(ins.InsertPoint.X, ins.InsertPoint.Y),
            Scale = k > 1e-12 && double.IsFinite(k) ? k : 1.0,
            RotationRad = ins.Rotation,
            LayerId = layerId,
            LevelId = levelId,
        };
    }

    /// <summary>
    /// Tệp CAD vừa mở/nhập làm gốc giải đường dẫn tham chiếu; khi bản vẽ đã có tệp dự án riêng, đường dẫn
    /// tương đối của tham chiếu vừa nhập đổi thành đường dẫn đầy đủ theo thư mục tệp CAD.
    /// </summary>
    private static void GocDuongDanXref(ProjectDocument doc, string path, List<CadXref> dsXrefGoc)
    {
        string tep = Path.GetFullPath(path);
        doc.TepCadNguon = tep;
        if (string.IsNullOrWhiteSpace(doc.FilePath)) return;
        foreach (var xr in dsXrefGoc)
        {
            if (Path.IsPathRooted(xr.Path)) continue;
            var day = CadXref.ResolvePath(xr.Path, tep);
            if (!string.IsNullOrWhiteSpace(day)) xr.Path = day;
        }
    }
}
