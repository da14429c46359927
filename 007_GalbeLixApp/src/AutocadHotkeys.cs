/*
 * Holds the fixed help text shown for F1 or the HELP command, and a test that tells whether a key
 * is one of the function keys handled as mode switches. Neither member keeps any state, so both
 * can be used from any caller at any time. IsFunctionToggle accepts F1 through F3 and F7 through
 * F12 and rejects F4 to F6. It relies on the WPF Key values for F1 to F12 being consecutive, and
 * because 'and' patterns bind tighter than 'or', the test reads as two ranges. For example, F10
 * returns true and F5 returns false.
 */
using System.Windows.Input;

namespace GalbeLix.App;

/// <summary>
/// Bảng tra lệnh và phím tắt dựng sẵn cho phím <b>F1 / HELP</b>, cùng phép nhận biết phím
/// chức năng bật/tắt chế độ.
/// </summary>
public static class AutocadHotkeys
{
    /// <summary>
    /// Lines are joined with \r\n so the text breaks correctly in Windows text boxes and message
    /// boxes, and sections are marked with === headings. The shortcut table names exactly the
    /// function keys that IsFunctionToggle accepts, F1 to F3 and F7 to F12, so adding or removing a
    /// function key in one place means updating the other as well. Unlike the dialog strings, this
    /// text is a const and is not read from the resource dictionaries.
    /// </summary>
    public const string Help =
        "ZalleTia — bảng tra lệnh và phím tắt (bản desktop)\r\n" +
        "\r\n" +
        "=== Cách dùng cơ bản ===\r\n" +
        "1. Gõ lệnh vào dòng Command: (dưới cùng) rồi Enter\r\n" +
        "   Ví dụ: LINE   WALL   CIRCLE   Z E   LA\r\n" +
        "   Khi đang chỉ điểm: 100,200 | @50,0 | @100<45 | 1500 (khoảng cách theo rubber-band)\r\n" +
        "2. Hoặc bấm nút trên Ribbon — rê chuột lên nút để xem tên lệnh gõ tương ứng\r\n" +
        "3. Space / Enter khi dòng lệnh trống = chạy lại lệnh vừa dùng\r\n" +
        "4. Esc = hủy lệnh đang chạy\r\n" +
        "5. Chuột: click chọn; kéo = lasso (trái→phải window, phải→trái crossing)\r\n" +
        "   Hai click = cửa sổ chữ nhật (PICKDRAG off); FENCE = hàng rào\r\n" +
        "   Shift+click = bỏ chọn (PICKADD); Right-click = menu; Shift+RMB = osnap override\r\n" +
        "6. Trong lệnh: 'ZOOM E / 'PAN (transparent — không hủy LINE)\r\n" +
        "7. OTRACK (F11): đường căn ngang/dọc từ điểm snap\r\n" +
        "8. Tool Palettes (Ctrl+3): click hoặc kéo thả tool/block lên canvas\r\n" +
        "9. Tab Model / Layout1: model space ↔ paper space (khung viewport MVP)\r\n" +
        "10. Menu Bar cổ điển: File / Edit / View / … (View → Menu Bar để ẩn)\r\n" +
        "11. Gizmo trục (góc phải canvas): TOP/FRONT/LEFT/RIGHT/BOTTOM\r\n" +
        "12. Tools → Dark/Light Theme (COLORTHEME)\r\n" +
        "\r\n" +
        "=== Phím tắt ===\r\n" +
        "F1  Help          F2  Text Window (lịch sử lệnh)\r\n" +
        "F3  OSNAP         F7  GRID\r\n" +
        "F8  ORTHO         F9  SNAP\r\n" +
        "F10 POLAR         F11 OTRACK\r\n" +
        "F12 DYN\r\n" +
        "Esc Hủy lệnh\r\n" +
        "Space / Enter  Xác nhận / lặp lệnh\r\n" +
        "Delete  ERASE\r\n" +
        "Ctrl+N  New       Ctrl+O  Open\r\n" +
        "Ctrl+S  Save      Ctrl+Shift+S  Save As\r\n" +
        "Ctrl+P  Plot      Ctrl+Z / Y  Undo / Redo\r\n" +
        "Ctrl+A  Select all (tầng active)\r\n" +
        "Ctrl+C / V / X  Copyclip / Pasteclip / Cutclip\r\n" +
        "Ctrl+Shift+C  Copy with base point\r\n" +
        "Ctrl+1  Properties\r\n" +
        "Ctrl+3  Tool Palettes\r\n" +
        "Ctrl+0  Clean screen\r\n" +
        "Ctrl+9  Command line on/off\r\n" +
        "Ctrl+Q  Quit\r\n" +
        "Ctrl+R  Cycle paper viewports\r\n" +
        "Ctrl+F1 Ribbon full / tabs / off\r\n" +
        "Ctrl+Tab / Ctrl+Shift+Tab  Next / previous drawing\r\n" +
        "Ctrl+PageDown / PageUp  Next / previous layout\r\n" +
        "Middle-double-click  Zoom Extents\r\n" +
        "Middle-click file tab  Close\r\n" +
        "Drag file tab  Reorder\r\n" +
        "Esc (idle)  Clear selection\r\n" +
        "Double-click object  DDEDIT / HATCHEDIT / DIMEDIT / PEDIT\r\n" +
        "Drag selected (Ctrl=copy)  Implied MOVE / COPY\r\n" +
        "Grip RMB  Stretch / Move / Rotate / Scale / Mirror\r\n" +
        "Click MODEL/PAPER  TILEMODE / MSPACE / PSPACE\r\n" +
        "ZOOM P  Previous view\r\n" +
        "Click coords  absolute / relative / off\r\n" +
        "\r\n" +
        "=== Architecture (ZalleTia) ===\r\n" +
        "Tab Architecture: WALL DOOR WINDOW COLUMN BEAM…\r\n" +
        "Alias AD*: ADWALL=ADDOOR=… chạy lệnh native ZalleTia (không cần ACA)\r\n" +
        "\r\n" +
        "=== File / Plot ===\r\n" +
        "Project: *.zalletia.json\r\n" +
        "DWG: Nhập/Xuất Tier A (ACadSharp)\r\n" +
        "Plot: xuất SVG → mở browser → in PDF";

    // Phím chức năng: F1 Help, F2 Text Window, F3 OSNAP, F7 GRID, F8 ORTHO, F9 SNAP,
    // F10 POLAR, F11 OTRACK, F12 DYN.
    public static bool IsFunctionToggle(Key key) =>
        key is >= Key.F1 and <= Key.F3
        or >= Key.F7 and <= Key.F12;
}
