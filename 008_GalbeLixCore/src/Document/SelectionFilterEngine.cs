using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalbeLix.Core.Document
{
    /// <summary>Tập đối tượng lọc sẽ duyệt.</summary>
    public enum SelectionFilterScope
    {
        /// <summary>Toàn bộ đối tượng đang hiển thị trong bản vẽ, trừ đối tượng bị ẩn hoặc nằm trên layer khóa/ẩn.</summary>
        Drawing,
        /// <summary>Chỉ trong các đối tượng đang được chọn — kết quả lọc là phần giao giữa tập đang chọn và điều kiện.</summary>
        CurrentSelection
    }

    /// <summary>
    /// Shared rules for evaluating and validating conditions and applying a filter to the document.
    /// </summary>
    public static class SelectionFilterEngine
    {
        /// <summary>
        /// Đối tượng có nên xuất hiện trong tập cần duyệt hay không — bỏ qua đối tượng bị ẩn (<see cref="Entity.IsHidden"/>)
        /// và đối tượng trên layer đang khóa hoặc ẩn (<see cref="Layer.IsVisible"/> / <see cref="Layer.IsLocked"/>).
        /// </summary>
        public static bool IsSelectable(ProjectDocument doc, Entity entity)
        {
            // An entity whose LayerId names no layer is treated as selectable unless the entity
            // itself is hidden.
            if (entity.IsHidden) return false;
            var layer = doc.Layers.FirstOrDefault(l => l.Id == entity.LayerId);
            return layer == null || (layer.IsVisible && !layer.IsLocked);
        }

        /// <summary>
        /// So khớp một giá trị <c>TYPE=</c> đã cho chữ với loại đối tượng của <paramref name="entity"/> —
        /// đi qua <b>cùng một đường</b> với <see cref="QSelectCommand.MatchesEntityType"/>, nên hai bộ lọc không thể
        /// có hai bảng từ khóa lệch nhau.
        /// </summary>
        public static bool MatchesTypeName(Entity entity, ProjectDocument doc, string value)
        {
            // A blank value never matches any type.
            if (string.IsNullOrWhiteSpace(value)) return false;
            var token = value.Trim();

            // Từ khóa loại đã biết: trả lời trên đúng một đối tượng, không duyệt lại bản vẽ.
            if (QSelectCommand.TryParseEntityKind(token, out var kind) && kind != QSelectEntityKind.All)
                return QSelectCommand.MatchesEntityType(entity, kind);

            // Tên lớp CLR trực tiếp: CadLeader, CadText...
            if (MatchesClassName(entity.EntityType, token)) return true;

            // Từ khóa do module khác tự đăng ký kind.
            if (EntityKindRegistry.TryGet(doc, token, out var custom) && custom(entity)) return true;

            // All three lookups failed: the token names no known kind, class or registered
            // keyword.
            return false;
        }

        /// <summary>Tên lớp đối tượng khớp trực tiếp (<c>LINE</c>) hoặc kèm tiền tố <c>Cad</c> (<c>CadLine</c>).</summary>
        private static bool MatchesClassName(string entityTypeName, string value)
            => string.Equals(entityTypeName, value, StringComparison.OrdinalIgnoreCase)
               || string.Equals(entityTypeName, "Cad" + value, StringComparison.OrdinalIgnoreCase);

        /// <summary>Giá trị <c>TYPE=</c> có phải là một loại đối tượng nhận ra được hay không.</summary>
        public static bool IsKnownTypeName(ProjectDocument doc, string value)
        {
            // Validation mirrors MatchesTypeName's lookups, then also accepts any class name
            // actually present in the drawing's constructs.
            if (string.IsNullOrWhiteSpace(value)) return false;
            var text = value.Trim();
            if (QSelectCommand.TryParseEntityKind(text, out var kind) && kind != QSelectEntityKind.All) return true;
            // "Line" is accepted when a class named CadLine exists, the same Cad prefix rule as
            // MatchesClassName.
            if (CoreEntityTypeNames.Value.Contains(text) || CoreEntityTypeNames.Value.Contains("Cad" + text)) return true;
            // Kind do module khác tự đăng ký cũng được nhận dạng.
            if (EntityKindRegistry.TryGet(doc, text, out _)) return true;
            return doc.Constructs.Any(c => c.Entities.Any(e => MatchesClassName(e.EntityType, text)));
        }

        /// <summary>Chấp nhận cả dấu chấm và dấu phẩy thập phân, không nhận số âm (<c>LWEIGHT=0.35</c>).</summary>
        public static bool TryParseLineweight(string text, out double mm)
        {
            // mm is reset to 0 on every failure path; callers read it only when the result is
            // true.
            mm = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Comma is turned into a dot before invariant parsing, so "0,35" reads as 0.35
            // whatever the machine culture is.
            return double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out mm) && mm >= 0;
        }

        /// <summary>Chọn các đối tượng trong <paramref name="scope"/> khớp với <paramref name="set"/>, thay toàn bộ phần chọn hiện tại.</summary>
        /// <returns>Số đối tượng đã chọn.</returns>
        public static int Select(ProjectDocument doc, SelectionFilterSet set, SelectionFilterScope scope)
        {
            // The source is copied to a list before ClearSelection, otherwise the
            // current-selection scope would be emptied before it is walked.
            var source = scope == SelectionFilterScope.CurrentSelection
                ? doc.SelectedEntitiesIncludingLocked().ToList()
                : doc.ActiveEntities.ToList();

            // The previous selection is always dropped, even when nothing matches, so a result of
            // 0 leaves nothing selected.
            doc.ClearSelection();
            var picked = 0;
            foreach (var entity in source)
            {
                // The scope may include entities on locked layers, but those are dropped here:
                // hidden and locked or hidden-layer entities are never reselected.
                if (!IsSelectable(doc, entity)) continue;
                if (!set.Matches(entity, doc)) continue;
                entity.IsSelected = true;
                picked++;
            }
            return picked;
        }

        /// <summary>Mô tả phạm vi vừa duyệt.</summary>
        public static string DescribeScope(SelectionFilterScope scope) => scope == SelectionFilterScope.CurrentSelection
            ? "trong tập đang chọn"
            : "toàn bản vẽ";

        /// <summary>
        /// Tên kiểu lớp CLR của mọi đối tượng Core (kế thừa <see cref="Entity"/>), tính đúng một lần và dùng lại mãi.
        /// </summary>
        private static readonly Lazy<HashSet<string>> CoreEntityTypeNames = new(() =>
            typeof(Entity).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(Entity).IsAssignableFrom(t))
                .Select(t => t.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase));
    }
}
