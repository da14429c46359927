using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh thứ tự hiển thị danh sách lớp = thứ tự hiển thị VHD (mặc định vẽ sau đè trước,
/// lớp nằm càng dưới danh sách càng nằm trên hình vẽ). Phần tính toán thuần để kiểm thử độc
/// lập với WPF; <see cref="Doi"/> là phần impure bọc undo, cùng mẫu <see cref="ColorCommand"/>.
/// </summary>
public static class DoiChoLop
{
    /// <summary>
    /// Vị trí mới của <paramref name="lop"/> theo lựa chọn <paramref name="chenSau"/> đã xác
    /// nhận (hộp thoại "Sau lớp này"/"Trước lớp này"). Trả về -1 nếu không có gì đổi hoặc
    /// dữ liệu không hợp lệ.
    /// </summary>
    public static int ViTriMoi(IReadOnlyList<Layer> ds, Layer lop, Layer dich, bool chenSau)
    {
        // A match is by reference or by Id, so a copy with the same Id still locates the stored
        // layer.
        int vtCu = IndexOfRef(ds, lop), vtDich = IndexOfRef(ds, dich);
        if (vtCu < 0 || vtDich < 0 || vtCu == vtDich) return -1;
        // Example: moving index 1 to after index 4 gives 3 once the layer is removed, then 4 after
        // the +1.
        int viTriGoc = vtDich > vtCu ? vtDich - 1 : vtDich; // sau khi bỏ lớp khỏi vị trí cũ
        int vtMoi = chenSau ? viTriGoc + 1 : viTriGoc;
        // Landing on the current index is a no-op and reports -1, so no undo is pushed.
        return vtMoi == vtCu ? -1 : vtMoi;
    }

    private static int IndexOfRef(IReadOnlyList<Layer> ds, Layer l)
    {
        for (int i = 0; i < ds.Count; i++)
            if (ReferenceEquals(ds[i], l) || ds[i].Id == l.Id) return i;
        return -1;
    }

    /// <summary>Chuyển lớp + push undo (di chuyển ngược lại đúng vị trí cũ — neo tham chiếu
    /// trong undo đề phòng danh sách bị sắp lại giữa chừng giữa do/undo/redo).</summary>
    public static bool Doi(ProjectDocument doc, Layer lop, Layer dich, bool chenSau, UndoStack? hoanTac)
    {
        int vtMoi = ViTriMoi(doc.Layers, lop, dich, chenSau);
        if (vtMoi < 0) return false;

        int vtCu = IndexOfRef(doc.Layers, lop);
        // Stores the list's own instance, so undo and redo reinsert that object and not the
        // caller's possibly distinct copy.
        var that = doc.Layers[vtCu]; // tham chiếu GỐC, tránh so nhầm bản sao trùng Id với l.Id
        Chuyen(doc.Layers, that, vtMoi);
        hoanTac?.Push(new LambdaUndo("LAYERORDER", () => Chuyen(doc.Layers, that, vtCu),
            () => Chuyen(doc.Layers, that, vtMoi)));
        return true;
    }

    private static void Chuyen(List<Layer> ds, Layer lop, int viTri)
    {
        // Looks up by Id at run time, because the index may have changed since the undo entry was
        // recorded.
        int cu = ds.FindIndex(l => l.Id == lop.Id);
        if (cu < 0) return;
        ds.RemoveAt(cu);
        // The clamp keeps Insert in range if the list has shrunk between do and undo.
        ds.Insert(Math.Clamp(viTri, 0, ds.Count), lop);
    }
}
