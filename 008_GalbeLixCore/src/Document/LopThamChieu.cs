using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Document;

/// <summary>
/// Lớp đến từ bản vẽ tham chiếu ngoài (Xref). Mỗi Xref nhân bản lớp của nó sang bản vẽ
/// chủ dưới tên "T|L" (T = tên Xref, L = tên lớp gốc trong tệp nguồn) — xem
/// <see cref="NhanLop"/>. Tên chứa '|' đánh dấu lớp thuộc Xref: không đặt làm hiện
/// hành, không đổi tên, không chuyển đối tượng sang được.
/// </summary>
public static class LopThamChieu
{
    /// <summary>Ký tự phân tách tiền tố T khỏi tên lớp gốc L.</summary>
    public const char DauNoi = '|';

    /// <summary>
    /// Tên có tiền tố Xref (chứa <see cref="DauNoi"/>)? '|' đứng đầu không xem như
    /// tiền tố (không có tên Xref rỗng).
    /// </summary>
    public static bool LaTenPhuThuoc(string? ten) =>
        !string.IsNullOrEmpty(ten) && ten.IndexOf(DauNoi) > 0;

    /// <summary>Lớp có tên dạng "T|L" (lớp phụ thuộc Xref)?</summary>
    public static bool LaLopPhuThuoc(Layer? lop) =>
        lop != null && LaTenPhuThuoc(lop.Name);

    /// <summary>Lớp đặc biệt không gắn tiền tố: lớp 0 và "Defpoints".</summary>
    public static bool LaLopKhongTienTo(string? ten) =>
        string.Equals(ten, "0", StringComparison.OrdinalIgnoreCase)
        || string.Equals(ten, "Defpoints", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tên của một lớp sau khi nhân bản vào bản vẽ chủ: tiền tố "T|L". Lớp 0,
    /// Defpoints, và lớp đã có tiền tố sẵn (có '|' — tham chiếu lồng) giữ nguyên
    /// tên nguồn, để tham chiếu đa cấp hiển thị phẳng thay vì T|T|L.
    /// </summary>
    public static string TenTrongBanChu(string tenXref, string tenNguon)
    {
        // Layer 0, Defpoints and names already carrying a prefix stay as they are, so a nested
        // reference gives "A|L" and not "B|A|L"; for example, xref "B" with source "A|Wall" keeps
        // "A|Wall".
        if (LaLopKhongTienTo(tenNguon) || LaTenPhuThuoc(tenNguon))
            return tenNguon;
        // Worked number: xref "Site" with source layer "Wall" gives "Site|Wall".
        return tenXref + DauNoi + tenNguon;
    }

    /// <summary>Tách phần tên gốc của một tên dạng "T|L"; tên không có tiền tố giữ nguyên.</summary>
    public static string TenGoc(string ten)
    {
        int dau = ten.IndexOf(DauNoi);
        // A '|' at index 0 or as the last character is not a prefix split, so "|X" and "X|" come
        // back unchanged rather than as an empty base name.
        return dau <= 0 || dau >= ten.Length - 1 ? ten : ten[(dau + 1)..];
    }

    /// <summary>
    /// Tên kiểu nét hệ thống: ByLayer, ByBlock, Continuous — và tên rỗng.
    /// So sánh KHÔNG phân biệt hoa thường.
    /// </summary>
    public static bool LaTenKieuNetHeThong(string? ten) =>
        string.IsNullOrWhiteSpace(ten)
        || ten.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)
        || ten.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)
        || ten.Equals("Continuous", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tên kiểu nét của Xref trong bản vẽ chủ: nét riêng được gắn tiền tố
    /// "tenXref|"; nét đã có tiền tố sẵn và nét hệ thống (ByBlock, ByLayer,
    /// Continuous) giữ nguyên.
    /// </summary>
    public static string TenKieuNetTrongBanChu(string tenXref, string ten)
    {
        if (!LaTenKieuNetHeThong(ten) && !LaTenPhuThuoc(ten))
            return tenXref + DauNoi + ten;
        // The null guard only matters when the name is null, which the system test treats as
        // system; such a name becomes "" here.
        return ten ?? "";
    }

    /// <summary>
    /// Nhân bản vào bản vẽ chủ mọi kiểu nét riêng mà Xref "tenXref" dùng — xác định
    /// trên nội dung chép vào và các lớp phụ thuộc của bản vẽ chủ, không quét toàn bộ
    /// bảng kiểu nét nguồn. Định nghĩa tìm theo tên đầy đủ trong nguồn, không có thì
    /// theo tên gốc khi tiền tố là chính Xref này. Nét hệ thống không nhân bản.
    /// </summary>
    public static void NhanKieuNet(
        ProjectDocument chu, string tenXref, ProjectDocument nguon,
        IEnumerable<Entity> noiDung)
    {
        var ten = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ent in noiDung)
        {
            // System linetypes are never prefixed or copied, so ByLayer, ByBlock and Continuous
            // keep resolving against the host's own definitions.
            if (LaTenKieuNetHeThong(ent.LinetypeName)) continue;
            // This rewrites the entity in place, so the content must already be the host's copy;
            // calling it twice is harmless because an already-prefixed name is left as is.
            ent.LinetypeName = TenKieuNetTrongBanChu(tenXref, ent.LinetypeName);
            ten.Add(ent.LinetypeName);
        }
        // Dependent layers can point at xref linetypes that no content entity uses, so their names
        // are collected too, or those layers would name a missing definition.
        foreach (var lop in chu.Layers)
            if (LaLopPhuThuoc(lop) && LaTenPhuThuoc(lop.Linetype))
                ten.Add(lop.Linetype);

        foreach (var lt in ten)
        {
            // First try the full name in the source, which matters for nested "A|L" names; then
            // strip the prefix only when it is this xref's own name. A name found neither way is
            // skipped silently.
            if (!nguon.Linetypes.Types.TryGetValue(lt, out var def)
                && !(string.Equals(TienTo(lt), tenXref, StringComparison.OrdinalIgnoreCase)
                    && nguon.Linetypes.Types.TryGetValue(TenGoc(lt), out def)))
                continue;
            // The arrays are copied element by element so that the host definition does not share
            // arrays with the source document, and an existing entry with the same name is
            // overwritten.
            chu.Linetypes.Types[lt] = new LinetypeDefinition
            {
                Name = lt,
                Description = def.Description,
                Pattern = [.. def.Pattern],
                Elements = [.. def.Elements]
            };
        }
    }

    /// <summary>Tiền tố T ("T|L"), hoặc null nếu tên không có tiền tố.</summary>
    public static string? TienTo(string ten)
    {
        int dau = ten.IndexOf(DauNoi);
        return dau <= 0 ? null : ten[..dau];
    }

    /// <summary>
    /// Nhân bản vào bản vẽ chủ mọi lớp nguồn có đối tượng trong nội dung dưới tên
    /// "T|tenGoc" — thuộc tính lấy nguyên từ nguồn. Với tên đã tồn tại: khi
    /// <paramref name="giuTrangThai"/> = false thì chép lại thuộc tính; khi = true thì
    /// chỉ gắn tiền tố cho kiểu nét còn trùng với nguồn. Trả về bảng
    /// Id lớp nguồn → Id lớp trong bản vẽ chủ. Không đụng nội dung.
    /// </summary>
    public static Dictionary<Guid, Guid> NhanLop(
        ProjectDocument chu, string tenXref, ProjectDocument nguon,
        IEnumerable<Entity> noiDung, bool giuTrangThai)
    {
        // Only source layers that hold at least one content entity are copied; unused source
        // layers never reach the host.
        var dungDen = new HashSet<Guid>();
        foreach (var ent in noiDung) dungDen.Add(ent.LayerId);

        var anh = new Dictionary<Guid, Guid>();
        foreach (var lopNguon in nguon.Layers)
        {
            if (!dungDen.Contains(lopNguon.Id)) continue;
            var ten = TenTrongBanChu(tenXref, lopNguon.Name);
            // The lookup ignores case, matching how names are compared elsewhere, so "site|wall"
            // counts as the same layer as "Site|Wall".
            var trung = chu.Layers.FirstOrDefault(l => string.Equals(l.Name, ten,
                StringComparison.OrdinalIgnoreCase));
            if (trung != null)
            {
                // Layer 0 and Defpoints are never overwritten even when giuTrangThai is false;
                // only prefixed host layers take the source properties again.
                if (!giuTrangThai && LaTenPhuThuoc(ten))
                {
                    ChepThuocTinh(lopNguon, trung);
                    // ChepThuocTinh has just copied the source's bare linetype name, so it must be
                    // prefixed again here.
                    trung.Linetype = TenKieuNetTrongBanChu(tenXref, lopNguon.Linetype);
                }
                else if (LaTenPhuThuoc(ten)
                    && !LaTenKieuNetHeThong(trung.Linetype) && !LaTenPhuThuoc(trung.Linetype)
                    && string.Equals(trung.Linetype, lopNguon.Linetype, StringComparison.OrdinalIgnoreCase))
                {
                    // Kiểu nét còn là tên gốc của nguồn: gắn tiền tố Xref; kiểu nét
                    // đã được đặt khác thì giữ nguyên.
                    trung.Linetype = TenKieuNetTrongBanChu(tenXref, lopNguon.Linetype);
                }
            }
            else
            {
                var moi = new Layer { Name = ten };
                ChepThuocTinh(lopNguon, moi);
                if (LaTenPhuThuoc(ten))
                    // Lớp phụ thuộc mang bản có tiền tố của kiểu nét riêng ở nguồn.
                    moi.Linetype = TenKieuNetTrongBanChu(tenXref, lopNguon.Linetype);
                chu.Layers.Add(moi);
            }
            // A new layer is looked up by exact name right after Add; if a same-named layer
            // existed, trung is set and that layer's Id is used instead.
            anh[lopNguon.Id] = trung?.Id
                ?? chu.Layers.First(l => l.Name == ten).Id;
        }
        return anh;
    }

    /// <summary>Chép mọi thuộc tính nhìn thấy của lớp sang lớp khác (trừ tên, Id).</summary>
    public static void ChepThuocTinh(Layer tu, Layer toi)
    {
        toi.IsOn = tu.IsOn;
        toi.IsFrozen = tu.IsFrozen;
        toi.IsLocked = tu.IsLocked;
        toi.ColorIndex = tu.ColorIndex;
        toi.TrueColorRgb = tu.TrueColorRgb;
        toi.Linetype = tu.Linetype;
        toi.IsPlottable = tu.IsPlottable;
        toi.LineweightMm = tu.LineweightMm;
        toi.TransparencyPercent = tu.TransparencyPercent;
        toi.Description = tu.Description;
        toi.MaterialName = tu.MaterialName;
    }

    /// <summary>Bản sao nguyên vẹn lớp (Id giữ nguyên) — chụp để khôi phục.</summary>
    public static Layer BanSao(Layer lop)
    {
        // The Id is kept on purpose so that TraVe and TraLai can match the snapshot with the live
        // layer.
        var ban = new Layer { Id = lop.Id, Name = lop.Name };
        ChepThuocTinh(lop, ban);
        return ban;
    }

    /// <summary>
    /// Bộ lọc vật con bị ẩn: vật ẩn hẳn hoặc đặt trên lớp đang không hiển thị
    /// (lớp 0 không tính — vật trên lớp 0 xét riêng qua <see cref="NamTrenLop0"/>).
    /// </summary>
    public static Func<Entity, bool> BoLocVatConAn(ProjectDocument doc)
    {
        var anLop = new HashSet<Guid>();
        foreach (var lop in doc.Layers)
            if (!string.Equals(lop.Name, "0", StringComparison.OrdinalIgnoreCase) && !lop.IsVisible)
                anLop.Add(lop.Id);
        // The filter captures the layer visibility at the moment it is built; later layer changes
        // are not seen by the returned function.
        return vat => vat.IsHidden || anLop.Contains(vat.LayerId);
    }

    /// <summary>Vật con nằm trên lớp 0 (hoặc lớp không còn tồn tại).</summary>
    public static bool NamTrenLop0(ProjectDocument doc, Entity vatCon)
    {
        var lop = doc.Layers.FirstOrDefault(l => l.Id == vatCon.LayerId);
        // A missing layer is treated like layer 0, so an entity whose layer has been deleted
        // follows the layer-0 rule.
        return lop == null || string.Equals(lop.Name, "0", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Bỏ khỏi bản vẽ mọi lớp phụ thuộc mồ côi: tiền tố không khớp tên block của Xref
    /// nào còn trong bản vẽ, không đối tượng Xref nào dùng, và không phải lớp hiện
    /// hành. Trả về danh sách (vị trí, lớp) đã bỏ để <see cref="TraLai"/> khôi phục
    /// đúng chỗ.
    /// </summary>
    public static List<(int ViTri, Layer Lop)> DonLopMoCoi(ProjectDocument doc)
    {
        var tenDonGiu = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var lopDungDen = new HashSet<Guid>();
        foreach (var xr in DocumentBlocks.AllEntities(doc).OfType<CadXref>())
        {
            // The derived block name is compared with the prefix T of each layer; any layer whose
            // prefix matches a live xref is kept even when it holds no content.
            tenDonGiu.Add(XBindCommand.DeriveBlockName(xr));
            foreach (var ent in xr.Content) lopDungDen.Add(ent.LayerId);
        }

        var daBo = new List<(int ViTri, Layer Lop)>();
        for (int i = 0; i < doc.Layers.Count; i++)
        {
            var lop = doc.Layers[i];
            if (!LaLopPhuThuoc(lop)) continue;
            var tenT = TienTo(lop.Name);
            if (tenT is not null && tenDonGiu.Contains(tenT)) continue;
            if (lopDungDen.Contains(lop.Id)) continue;
            // Lớp đang là hiện hành — giữ lại.
            if (lop.Id == doc.CurrentLayerId) continue;
            daBo.Add((i, lop));
        }
        // Removal runs from the end so that the indices stored in daBo still point at the right
        // rows while items are removed.
        for (int i = daBo.Count - 1; i >= 0; i--) doc.Layers.RemoveAt(daBo[i].ViTri);
        return daBo;
    }

    /// <summary>Đặt lại các lớp đã bỏ tại <see cref="DonLopMoCoi"/>.</summary>
    public static void TraLai(ProjectDocument doc,
        IReadOnlyList<(int ViTri, Layer Lop)> daBo)
    {
        // daBo is in ascending index order, so inserting front to back puts every layer back at
        // its original index.
        foreach (var (vitri, lop) in daBo)
        {
            if (doc.Layers.Any(l => l.Id == lop.Id)) continue;
            // The index is clamped to the current count because the list may have shrunk since
            // cleanup; layers already present by Id are skipped.
            doc.Layers.Insert(Math.Min(vitri, doc.Layers.Count), lop);
        }
    }

    /// <summary>
    /// Chụp BẢN SAO mọi lớp phụ thuộc (Id giữ nguyên), để có thể trả lại trạng thái
    /// qua <see cref="TraVe"/>.
    /// </summary>
    public static List<Layer> ChupLopPhuThuoc(ProjectDocument doc) =>
        doc.Layers.Where(LaLopPhuThuoc).Select(BanSao).ToList();

    /// <summary>
    /// Trả lại trạng thái lớp phụ thuộc đúng như đã chụp: lớp có trong bản chụp
    /// thì chép ngược lại từng thuộc tính; lớp phụ thuộc không có trong bản chụp thì
    /// bỏ khỏi bản vẽ, trừ lớp đang hiện hành; lớp đã chụp mà không còn thì thêm lại
    /// bản sao. Lớp 0 / Defpoints không phải lớp phụ thuộc, không đụng.
    /// </summary>
    public static void TraVe(ProjectDocument doc, IReadOnlyList<Layer> chup)
    {
        var theoId = chup.ToDictionary(l => l.Id);
        // The loop runs backwards so that RemoveAt does not shift indices that have not been
        // visited yet.
        for (int i = doc.Layers.Count - 1; i >= 0; i--)
        {
            var lop = doc.Layers[i];
            if (!LaLopPhuThuoc(lop)) continue;
            if (theoId.TryGetValue(lop.Id, out var daChup))
                ChepThuocTinh(daChup, lop);
            else if (lop.Id != doc.CurrentLayerId)
                doc.Layers.RemoveAt(i);
        }
        // Layers missing from the document are added at the end, so their original order is not
        // restored; a copy is added so the snapshot stays reusable.
        foreach (var lop in chup)
            if (doc.Layers.All(l => l.Id != lop.Id)) doc.Layers.Add(BanSao(lop));
    }

    /// <summary>Thông báo từ chối thao tác trên lớp thuộc Xref.</summary>
    public static string CauTuChoi(string tenLop) =>
        "Lớp '" + tenLop + "' thuộc bản vẽ tham chiếu ngoài" +
        " — không đặt làm lớp hiện hành, không đổi tên, không chuyển đối tượng sang được.";
}
