using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalbeLix.IO;

/// <summary>
/// Nạp nội dung từng tham chiếu ngoài (XREF) từ file nguồn thành entity của
/// bản vẽ host. Đăng ký vào <see cref="XrefResolver"/> qua <see cref="Install"/>.
/// </summary>
public static class XrefLoader
{
    /// <summary>
    /// Số cấp XREF lồng tối đa — chặn chuỗi tham chiếu vô tận.
    /// </summary>
    public const int MaxDepth = 5;

    /// <summary>
    /// Độ sâu tối đa khi mở khối lồng nhau trong nội dung tham chiếu.
    /// </summary>
    private const int SauKhoiToiDa = 24;

    public static void Install()
    {
        if (_installed)
        {
            return;
        }
        _installed = true;
        // The flag makes Install idempotent, so repeated loads register the resolver only once;
        // each top-level load starts at depth 0 with the host's own path already in the chain.
        XrefResolver.Install((doc, xref) => Load(doc, xref, ChuoiGoc(doc), 0));
    }

    /// <summary>
    /// Chuỗi đang tải ban đầu: chứa gốc giải tham chiếu của host (nếu có) để
    /// phát hiện XREF trỏ ngược về host.
    /// </summary>
    private static HashSet<string> ChuoiGoc(ProjectDocument doc)
    {
        var chuoi = new HashSet<string>();
        if (!string.IsNullOrWhiteSpace(doc.GocGiaiThamChieu))
        {
            try { chuoi.Add(Path.GetFullPath(doc.GocGiaiThamChieu).ToLowerInvariant()); }
            catch (Exception) { }
        }
        return chuoi;
    }

    private static bool Load(
        ProjectDocument host,
        CadXref xref,
        HashSet<string> dangTai,
        int depth)
    {
        // The xref is reset first, so any failed return below leaves it empty and unloaded, never
        // half-filled from an earlier load.
        xref.Content.Clear();
        xref.XrefLong = [];
        xref.LoadError = null;
        xref.IsLoaded = false;

        // For example, depth 0 is the host's direct reference; a reference at depth 5 is refused.
        if (depth >= MaxDepth)
        {
            xref.LoadError = $"XREF lồng quá {MaxDepth} cấp — dừng để tránh chuỗi tham chiếu vô tận.";
            return false;
        }

        var path = CadXref.ResolvePath(xref.Path, host.GocGiaiThamChieu);
        if (string.IsNullOrWhiteSpace(path))
        {
            xref.LoadError = "XREF không có đường dẫn.";
            return false;
        }

        // The full, lower-cased path is the key, so different spellings of one file are detected
        // as the same link in the chain.
        var khoa = Path.GetFullPath(path).ToLowerInvariant();
        // A failed Add means the file is already an ancestor in the current chain, which is a
        // cycle. Siblings may still share a file, because the finally block removes the key on the
        // way back up.
        if (!dangTai.Add(khoa))
        {
            xref.LoadError = $"Vòng lặp tham chiếu: {Path.GetFileName(path)} đã nằm trong chuỗi đang tải.";
            return false;
        }

        try
        {
            if (!File.Exists(path))
            {
                xref.LoadError = $"Không tìm thấy file tham chiếu: {path}";
                return false;
            }

            var nguon = ReadDocument(path);
            if (nguon is null)
            {
                xref.LoadError = $"Không đọc được định dạng của {Path.GetFileName(path)}.";
                return false;
            }

            // Giải trước các tham chiếu lồng (overlay thì bỏ qua).
            // .ToList() vì Load() sửa nội dung từng tham chiếu lồng.
            foreach (var tamChieu in nguon.ModelEntities.OfType<CadXref>().ToList())
            {
                if (!tamChieu.IsOverlay)
                {
                    // Nested references are filled in before this source's entities are copied, so
                    // their Content is already resolved when the loop below reads it.
                    Load(nguon, tamChieu, dangTai, depth + 1);
                }
            }

            var entity = new List<Entity>();
            foreach (var vat in nguon.ModelEntities)
            {
                if (vat is CadXref tc)
                {
                    if (!tc.IsOverlay)
                    {
                        // Ghi lại chuỗi tham chiếu lồng rồi đặt nội dung đã giải
                        // vào toạ độ của tham chiếu này.
                        xref.XrefLong.Add((GalbeLix.Core.Commands.XBindCommand.DeriveBlockName(tc), tc.Path));
                        // Nested chains are flattened, so XrefLong lists every level below this
                        // reference, not just its direct children.
                        xref.XrefLong.AddRange(tc.XrefLong);
                        foreach (var phan in tc.Content)
                        {
                            // Nested content is already in its parent source's coordinates, so
                            // only this reference's transform is applied to it.
                            entity.Add(DatVaoCho(phan, xref.Insertion, xref.Scale, xref.RotationRad));
                        }
                    }
                }
                else
                {
                    // Entity thường: mở khối ngay từ nguồn rồi đặt vào toạ độ tham chiếu.
                    var tach = new List<Entity>();
                    // The entity is cloned before the block is expanded, so the source document's
                    // entities are never changed.
                    MoKhoi(nguon, vat.CloneEntity(), tach, sau: 0);
                    foreach (var phan in tach)
                    {
                        entity.Add(DatVaoCho(phan, xref.Insertion, xref.Scale, xref.RotationRad));
                    }
                }
            }

            // Ánh xạ lớp của nguồn sang lớp trong host; lớp không ánh xạ được về lớp "0".
            var remap = LopThamChieu.NhanLop(host, GalbeLix.Core.Commands.XBindCommand.DeriveBlockName(xref), nguon, entity, host.VisRetain);
            var lopMoi = host.GetOrCreateLayer("0").Id;
            foreach (var phan in entity)
            {
                // Any layer the remap does not know falls back to the host layer "0", so no entity
                // keeps a layer id from the source document.
                phan.LayerId = remap.TryGetValue(phan.LayerId, out var moi) ? moi : lopMoi;
            }

            // Nhận kiểu nét của nguồn vào host.
            LopThamChieu.NhanKieuNet(host, GalbeLix.Core.Commands.XBindCommand.DeriveBlockName(xref), nguon, entity);

            xref.Content.AddRange(entity);
            xref.IsLoaded = true;
            // The spatial index is invalidated because the Content of this reference now holds new
            // geometry.
            host.InvalidateSpatialIndex();
            return true;
        }
        catch (Exception loi)
        {
            xref.LoadError = $"Lỗi đọc {Path.GetFileName(path)}: {loi.Message}";
            return false;
        }
        finally
        {
            // The key is removed even on failure, so later sibling references to the same file are
            // not treated as cycles.
            dangTai.Remove(khoa);
        }
    }

    /// <summary>
    /// Đặt entity vào toạ độ tham chiếu: phóng theo tỉ lệ, xoay rồi dời tới
    /// điểm chèn. Không có biến đổi nào thì trả nguyên entity.
    /// </summary>
    private static Entity DatVaoCho(Entity ent, Vec2 offset, double scale, double rotationRad)
    {
        // A scale of zero or below is treated as 1 rather than collapsing every point onto the
        // insertion point.
        var k = scale > 0 ? scale : 1;
        var coPhong = Math.Abs(k - 1) > 1e-9;
        var coDoi = Math.Abs(offset.X) > 1e-9 || Math.Abs(offset.Y) > 1e-9;
        var coXoay = Math.Abs(rotationRad) > 1e-12;
        // The unchanged entity is returned as is when the transform would be an identity within
        // the tolerances.
        if (!coPhong && !coDoi && !coXoay)
        {
            return ent;
        }
        var cos = Math.Cos(rotationRad);
        var sin = Math.Sin(rotationRad);
        ent.Transform(p =>
        {
            // Points are scaled first, then rotated about the origin, then moved: a point (1,0) at
            // scale 2 and 90° with offset (10,0) ends at (10,2).
            var x = p.X * k;
            var y = p.Y * k;
            return new Vec2(
                offset.X + x * cos - y * sin,
                offset.Y + x * sin + y * cos);
        });
        return ent;
    }

    /// <summary>
    /// Đọc file bản vẽ nguồn theo phần mở rộng (.dxf/.dwg hoặc file dự án .json);
    /// không nhận ra định dạng thì trả null.
    /// </summary>
    public static ProjectDocument? ReadDocument(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is ".dxf" or ".dwg")
        {
            var doc = ProjectDocument.CreateDefault();
            // Nested references inside DXF/DWG are not loaded by the importer; this loader
            // resolves them itself with its own depth and cycle checks.
            new GalbeLix.IO.Dwg.ACadSharpDwgExchange { NapThamChieuNgoai = false }
                .ImportIntoActiveConstruct(doc, path);
            doc.FilePath = path;
            return doc;
        }
        if (ext == ".json" || path.EndsWith(".zalletia.json", StringComparison.OrdinalIgnoreCase))
        {
            // resolveXrefs is false because the caller walks nested references itself.
            return new ProjectJsonStore().Load(path, resolveXrefs: false).Document;
        }
        return null;
    }

    /// <summary>
    /// Mở tham chiếu khối thành các entity con theo toạ độ bản vẽ; entity con ở
    /// lớp "0"/không lớp, màu ByBlock, kiểu nét ByBlock lấy theo bản chèn.
    /// Dừng ở độ sâu <see cref="SauKhoiToiDa"/>.
    /// </summary>
    private static void MoKhoi(ProjectDocument nguon, Entity vat, List<Entity> ra, int sau)
    {
        // Anything that is not a block reference, lies past the depth limit, or names an unknown
        // block is kept as it is.
        if (vat is not CadBlockReference tham ||
            sau >= SauKhoiToiDa ||
            !nguon.Blocks.TryGetValue(tham.BlockName, out var dinhNghia))
        {
            ra.Add(vat);
            return;
        }

        var noiDungDangQuan = dinhNghia?.Entities;
        if (noiDungDangQuan is null || noiDungDangQuan.Count == 0)
        {
            ra.Add(vat);
            return;
        }

        var lop0 = nguon.Layers.FirstOrDefault(l => string.Equals(l.Name, "0", StringComparison.OrdinalIgnoreCase))?.Id;
        foreach (var ent in KhoiDong.ApThamSo(dinhNghia, tham))
        {
            if (ent is null)
            {
                continue;
            }
            Entity con = ent is CadAttributeDef dn
                ? tham.ThuocTinhTheoBanChen(dn)
                : ent.CloneEntity();
            // toạ độ định nghĩa khối → toạ độ bản vẽ
            con.Transform(tham.RaToaDoBanVe);
            // The entity's layer is read after this call, so inheriting from the insert relies on
            // this order.
            tham.DuaChuTheoBanChen(con, trongTamThamChieu: false);

            // Entities on no layer or on the source layer "0" take the insert's layer; color index
            // 0 means the color comes from the insert.
            if (con.LayerId == Guid.Empty || (lop0 is Guid l0 && con.LayerId == l0))
            {
                con.LayerId = tham.LayerId;
            }
            if (con.ColorIndex == 0)
            {
                con.ColorIndex = tham.ColorIndex;
            }
            if (string.Equals(con.LinetypeName, "ByBlock", StringComparison.OrdinalIgnoreCase))
            {
                con.LinetypeName = tham.LinetypeName;
            }
            con.LevelId = tham.LevelId;
            // Each child is expanded again, so nested blocks flatten fully up to SauKhoiToiDa
            // levels.
            MoKhoi(nguon, con, ra, sau + 1);
        }
    }

    private static bool _installed;
}
