/*
 * Checks whether a layer may be removed from the document's layer list and removes it with an undo
 * step. KiemTra returns the first blocking reason in a fixed order, and Xoa removes the layer only
 * when that result is Khong.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>Gỡ một lớp khỏi bảng lớp — dùng chung cho LAYDEL và nút Xóa trên bảng lớp.</summary>
public static class XoaLopTuBang
{
    public static LyDoKhongXoaLop KiemTra(ProjectDocument doc, Layer lop)
    {
        if (LopThamChieu.LaLopPhuThuoc(lop)) return LyDoKhongXoaLop.LopThamChieu;
        if (DocumentLayers.ProtectedLayerNames.Contains(lop.Name)) return LyDoKhongXoaLop.DuocBaoVe;
        if (lop.Id == doc.CurrentLayerId) return LyDoKhongXoaLop.DangHienHanh;
        if (lop.IsLocked) return LyDoKhongXoaLop.DangKhoa;
        if (LayDelCommands.HasEntities(doc, lop)) return LyDoKhongXoaLop.ConDoiTuong;
        return LyDoKhongXoaLop.Khong;
    }

    public static LyDoKhongXoaLop Xoa(ProjectDocument doc, Layer lop, UndoStack? hoanTac)
    {
        var ly = KiemTra(doc, lop);
        if (ly != LyDoKhongXoaLop.Khong) return ly;

        int viTri = doc.Layers.IndexOf(lop);
        if (viTri < 0) return LyDoKhongXoaLop.Khong;

        doc.Layers.RemoveAt(viTri);

        // Undo puts the layer back at its old index, clamped to the current count: index 5 in a
        // three-layer list goes to position 3. Undo skips the insert if that Id is already
        // present, and redo removes every layer with that Id.
        hoanTac?.Push(new LambdaUndo(
            "LAYDEL",
            () =>
            {
                if (doc.Layers.All(l => l.Id != lop.Id))
                    doc.Layers.Insert(Math.Min(viTri, doc.Layers.Count), lop);
            },
            () => doc.Layers.RemoveAll(l => l.Id == lop.Id)));

        return LyDoKhongXoaLop.Khong;
    }
}
