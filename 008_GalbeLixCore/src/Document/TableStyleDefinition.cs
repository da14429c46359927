using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using GalbeLix.Core.Commands;

namespace GalbeLix.Core.Document
{
    /// <summary>
    /// Một kiểu table — lưu trong <see cref="TableStyleLibrary"/> và save/load cùng file project.
    /// Font/màu/căn/kích thước chữ nằm trên từng <see cref="TableCellStyle"/> (<see cref="Title"/>, <see cref="Header"/>, <see cref="Data"/>).
    /// </summary>
    public sealed class TableStyleDefinition
    {
        /// <summary>Tên của style — khóa tra cứu trong từ điển <c>TableStyleLibrary.Styles</c>.</summary>
        public string Name { get; set; } = "";

        /// <summary>Chiều cao chữ mặc định (mm) — đọc từ <see cref="Data"/>, ghi vào cả <see cref="Data"/> và <see cref="Header"/>.</summary>
        public double TextHeightMm { get => Data.TextHeightMm; set { Data.TextHeightMm = value; Header.TextHeightMm = value; } }

        /// <summary>Hướng dựng bảng — xem <see cref="TableDirection"/>. Hướng là thuộc tính của style, không của từng bảng.</summary>
        public TableDirection Direction { get; set; }

        /// <summary>Ô tiêu đề (title); gán null thì dùng mẫu mặc định.</summary>
        public TableCellStyle Title { get => _title; set => _title = value ?? TableCellStyle.CreateDefault(TableCellKind.Title); }
        /// <summary>Ô cột (header); gán null thì dùng mẫu mặc định.</summary>
        public TableCellStyle Header { get => _header; set => _header = value ?? TableCellStyle.CreateDefault(TableCellKind.Header); }
        /// <summary>Ô dữ liệu (cell thường); gán null thì dùng mẫu mặc định.</summary>
        public TableCellStyle Data { get => _data; set => _data = value ?? TableCellStyle.CreateDefault(TableCellKind.Data); }
        /// <summary>Truy cập 3 mẫu ô gốc theo <see cref="TableCellKind"/>.</summary>
        public TableCellStyle Cell(TableCellKind kind) => kind switch
        {
            TableCellKind.Header => Header,
            TableCellKind.Title => Title,
            _ => Data,
        };

        /// <summary>Từ điển ô đánh tên (không phân biệt hoa thường). Bind JSON qua <see cref="NamedCellsJson"/>.</summary>
        [JsonIgnore] public IReadOnlyDictionary<string, TableCellStyle> NamedCells => _kieuODat;
        /// <summary>
        /// The serializer binds named cells through this property and skips the read-only
        /// NamedCells view.
        /// </summary>
        [JsonPropertyName("NamedCells")] public Dictionary<string, TableCellStyle> NamedCellsJson
        {
            get => _kieuODat;
            set
            {
                // Rebuilt with an ignore-case comparer because the incoming dictionary may be
                // case-sensitive; keys differing only in case collapse, last one wins. Null input
                // leaves it empty.
                _kieuODat = new Dictionary<string, TableCellStyle>(StringComparer.OrdinalIgnoreCase);
                if (value == null) return;
                // Bỏ qua tên rỗng/ô rỗng.
                foreach (var (k, v) in value) if (!string.IsNullOrWhiteSpace(k) && v != null) _kieuODat[k] = v;
            }
        }
        /// <summary>Style ô đánh tên chính xác; không có → null (caller fallback <see cref="Cell"/>).</summary>
        public TableCellStyle? NamedCell(string? name) => !string.IsNullOrEmpty(name) && _kieuODat.TryGetValue(name, out var s) ? s : null;
        /// <summary>Tên các ô đã đặt trong style này, thứ tự ordinal-ignore-case (ổn định/deterministic).</summary>
        public IReadOnlyList<string> NamedCellNames() => _kieuODat.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        /// <summary>Kiểm tên cho style ô mới/đổi tên: trim + tên đã có (trừ <paramref name="boQua"/>) + tên cấm.</summary>
        private TableStyleNameOutcome KiemTenKieuO(string? name, IEnumerable<string> cam, string? boQua, out string ten)
        {
            // Null counts as empty; the trimmed text is what gets validated and what is stored as
            // the key.
            ten = (name ?? "").Trim();
            if (ten.Any(char.IsControl)) return TableStyleNameOutcome.InvalidChars;
            // Skipping the entry being renamed lets it keep its name or change only its casing
            // without clashing with itself.
            var cu = _kieuODat.Keys.Where(k => boQua == null || !string.Equals(k, boQua, StringComparison.OrdinalIgnoreCase));
            return TableStyleDialogEngine.ValidateNewName(ten, cu.Concat(cam));
        }
        /// <summary>Tạo ô đánh tên mới = sao chép <paramref name="nguon"/> — kiểm tên như style (<see cref="TableStyleDialogEngine.ValidateNewName"/>). <paramref name="tenCam"/> = các tên không được dùng.</summary>
        public TableStyleNameOutcome CreateCellStyle(string? name, TableCellStyle nguon, IEnumerable<string> tenCam)
        {
            var o = KiemTenKieuO(name, tenCam, null, out var ten);
            if (o != TableStyleNameOutcome.Ok) return o;
            // A clone, so later edits to the source template do not reach this named cell.
            _kieuODat[ten] = nguon.Clone();
            return o;
        }
        /// <summary>Đổi tên ô đánh tên — kiểm tên mới như <see cref="CreateCellStyle"/>. Tên cũ chưa tồn tại → <see cref="TableStyleNameOutcome.Empty"/>.</summary>
        public TableStyleNameOutcome RenameCellStyle(string cu, string moi, IEnumerable<string> tenCam)
        {
            // A missing old name reports Empty and changes nothing.
            if (!_kieuODat.TryGetValue(cu, out var gtr)) return TableStyleNameOutcome.Empty;
            var o = KiemTenKieuO(moi, tenCam, cu, out var ten);
            if (o != TableStyleNameOutcome.Ok) return o;
            // Removing first matters for a casing-only rename: assigning to an existing
            // ignore-case key keeps the old key text.
            _kieuODat.Remove(cu);
            // The same instance is moved, not cloned, so references to it stay valid.
            _kieuODat[ten] = gtr;
            return o;
        }
        /// <summary>Xóa ô đánh tên; không tồn tại → false.</summary>
        public bool RemoveCellStyle(string name) => _kieuODat.Remove(name);

        /// <summary>Chiều cao hàng mặc định (mm).</summary>
        public double RowHeightMm { get; set; } = 500;

        public TableStyleDefinition Clone()
        {
            var copy = new TableStyleDefinition();
            copy.CopyFrom(this);
            return copy;
        }

        /// <summary>Chép nội dung style vào instance hiện có (giữ tham chiếu đang được dùng ở nơi khác).</summary>
        public void CopyFrom(TableStyleDefinition other)
        {
            Name = other.Name;
            RowHeightMm = other.RowHeightMm;
            Direction = other.Direction;
            // Copied into the existing cell instances, so Title, Header and Data references held
            // elsewhere keep working.
            Title.CopyFrom(other.Title);
            Header.CopyFrom(other.Header);
            Data.CopyFrom(other.Data);
            // Replaced, not cleared, with each named cell cloned; a NamedCells reference taken
            // earlier still shows the old entries.
            _kieuODat = new Dictionary<string, TableCellStyle>(StringComparer.OrdinalIgnoreCase);
            foreach (var (k, v) in other._kieuODat) _kieuODat[k] = v.Clone();
        }

        /// <summary>
        /// These defaults keep Title, Header and Data from ever being null, which TextHeightMm
        /// relies on.
        /// </summary>
        private TableCellStyle _title = TableCellStyle.CreateDefault(TableCellKind.Title);
        private TableCellStyle _header = TableCellStyle.CreateDefault(TableCellKind.Header);
        private TableCellStyle _data = TableCellStyle.CreateDefault(TableCellKind.Data);
        private Dictionary<string, TableCellStyle> _kieuODat = new(StringComparer.OrdinalIgnoreCase);
    }
}
