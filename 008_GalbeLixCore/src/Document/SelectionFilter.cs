using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalbeLix.Core.Document
{
    /// <summary>Thuộc tính của một đối tượng mà bộ lọc chọn nhìn vào.</summary>
    public enum SelectionFilterProperty
    {
        /// <summary>Loại đối tượng — <c>TYPE=LINE</c>, <c>TYPE=TEXT</c>.</summary>
        EntityType,
        /// <summary>Layer — <c>LAYER=TuongXay</c>.</summary>
        Layer,
        /// <summary>Màu — <c>COLOR=RED</c>, <c>COLOR=1</c>, <c>COLOR=BYLAYER</c>.</summary>
        Color,
        /// <summary>Loại nét — <c>LTYPE=DASHED</c>, <c>LTYPE=BYLAYER</c>.</summary>
        Linetype,
        /// <summary>Bề dày nét — <c>LWEIGHT=0.25</c>, <c>LWEIGHT=BYLAYER</c>.</summary>
        Lineweight,
        /// <summary>Thuộc tính rời gán cho đối tượng — <c>PROP=TenThuocTinh=GiaTri</c>.</summary>
        CustomProperty
    }

    /// <summary>
    /// Một tiêu chí chọn. Toán tử chỉ có <c>=</c> và <c>!=</c>.
    /// Phép so sánh chữ không phân biệt hoa thường: <c>TYPE=line</c> và <c>TYPE=LINE</c>
    /// là một, giống cách AutoCAD xử lý tên nét/tên layer.
    /// </summary>
    public sealed class SelectionFilterCondition
    {
        /// <summary>
        /// Parse results for Color, Lineweight and PROP are cached per value; the paired bool flags
        /// tell "not parsed yet" apart from "parsed and invalid", which leaves the cache null.
        /// </summary>
        private int? _colorCache;
        private double? _lineweightCache;
        private bool _colorParsed;
        private bool _lineweightParsed;
        private string _propValue;
        private bool _propParsed;

        /// <summary>Giá trị lọc đã dùng — hiển thị lại khi cần mô tả bộ lọc vừa áp.</summary>
        private string _value = "";

        /// <summary>Thuộc tính đã tách khỏi giá trị — xem <see cref="PropertyKey"/>.</summary>
        private string _propKey = "";

        /// <summary>
        /// Parameterless constructor leaves Value empty, so a Color or Lineweight condition built
        /// this way never matches and a PROP condition has an empty key and also never matches.
        /// </summary>
        public SelectionFilterCondition()
        {
        }

        /// <summary>
        /// The value passes through the Value setter, so it is trimmed and the parse caches start
        /// empty.
        /// </summary>
        public SelectionFilterCondition(SelectionFilterProperty property, SelectionFilterOperator op, string value)
        {
            Property = property;
            Operator = op;
            // Assigning through the property rather than the field keeps the trim-and-reset rule
            // in one place.
            Value = value;
        }

        public SelectionFilterProperty Property { get; set; }
        public SelectionFilterOperator Operator { get; set; }

        public string Value
        {
            get => _value;
            set
            {
                // Null becomes empty; every cache is cleared so a changed value is parsed again on
                // next use instead of matching the old colour, weight or property key.
                _value = value?.Trim() ?? "";
                _colorCache = null;
                _lineweightCache = null;
                _colorParsed = false;
                _lineweightParsed = false;
                _propKey = "";
                _propValue = null;
                _propParsed = false;
            }
        }

        /// <summary>
        /// <paramref name="entity"/> có so khớp với điều kiện này không, dựa trên <paramref name="doc"/> để tra
        /// layer / kiểu đối tượng.
        /// </summary>
        public bool Matches(Entity entity, ProjectDocument doc)
        {
            // NotEqual only inverts the result: an unparsable colour or an entity without the
            // property therefore matches a != condition.
            var equal = MatchesValue(entity, doc);
            return Operator == SelectionFilterOperator.NotEqual ? !equal : equal;
        }

        private bool MatchesValue(Entity entity, ProjectDocument doc)
        {
            switch (Property)
            {
                case SelectionFilterProperty.EntityType:
                    return SelectionFilterEngine.MatchesTypeName(entity, doc, Value);

                case SelectionFilterProperty.Layer:
                    // An entity whose LayerId names no layer compares as the empty name, which a
                    // validated LAYER value never equals.
                    return string.Equals(
                        doc.Layers.FirstOrDefault(l => l.Id == entity.LayerId)?.Name ?? "",
                        Value,
                        StringComparison.OrdinalIgnoreCase);

                case SelectionFilterProperty.Color:
                    var color = ColorValue();
                    // An unparsable colour yields no match for '=' rather than an exception.
                    return color.HasValue && entity.ColorIndex == color.Value;

                case SelectionFilterProperty.Linetype:
                    return string.Equals(entity.LinetypeName, Value, StringComparison.OrdinalIgnoreCase);

                case SelectionFilterProperty.Lineweight:
                    var weight = LineweightValue();
                    // Tolerance of 1e-6 mm absorbs floating error, so 0.25 entered and 0.25 stored
                    // as 0.2500000001 still match.
                    return weight.HasValue && Math.Abs(entity.LineweightMm - weight.Value) < 0.000001;

                case SelectionFilterProperty.CustomProperty:
                    return MatchesCustomProperty(entity);
            }
            return false;
        }

        private bool MatchesCustomProperty(Entity entity)
        {
            EnsurePropertyParsed();
            // An empty key never matches, even an entity that has a property stored under an empty
            // name.
            if (_propKey.Length == 0) return false;
            if (!entity.Properties.TryGetValue(_propKey, out var value)) return false;
            // A null value means "key exists"; a present but empty value after '=' must equal an
            // empty stored value.
            return _propValue == null || string.Equals(value, _propValue, StringComparison.OrdinalIgnoreCase);
        }

        private void EnsurePropertyParsed()
        {
            if (_propParsed) return;
            // The flag is set before splitting; SplitProperty cannot fail, so the parse runs once
            // per value.
            _propParsed = true;
            SplitProperty(_value, out _propKey, out _propValue);
        }

        /// <summary>
        /// Tách <c>TenThuocTinh=GiaTri</c>. Không có dấu <c>=</c> nào → chỉ là phép so khớp
        /// <i>tồn tại</i> tên khóa (<paramref name="value"/> để null). Tách tại dấu <c>=</c> đầu tiên,
        /// nên chính bản thân giá trị thuộc tính cũng có thể chứa dấu <c>=</c>.
        /// </summary>
        public static void SplitProperty(string raw, out string key, out string value)
        {
            var text = (raw ?? "").Trim();
            var split = text.IndexOf('=');
            if (split < 0)
            {
                key = text;
                value = null;
                return;
            }
            key = text[..split].Trim();
            value = text[(split + 1)..].Trim();
        }

        /// <summary>Tên khóa thuộc tính (phần trước dấu <c>=</c> đầu tiên) — chỉ có nghĩa khi <see cref="Property"/> là <see cref="SelectionFilterProperty.CustomProperty"/>.</summary>
        public string PropertyKey
        {
            get
            {
                EnsurePropertyParsed();
                return _propKey;
            }
        }

        private int? ColorValue()
        {
            if (_colorParsed) return _colorCache;
            _colorParsed = true;
            _colorCache = AciColor.TryParse(Value, out var indexed, out _) ? indexed : null;
            return _colorCache;
        }

        private double? LineweightValue()
        {
            if (_lineweightParsed) return _lineweightCache;
            _lineweightParsed = true;
            _lineweightCache = SelectionFilterEngine.TryParseLineweight(Value, out var mm) ? mm : null;
            return _lineweightCache;
        }

        /// <summary>Mô tả ngắn một điều kiện, dùng cho thông báo trả về — <c>TYPE=LINE</c>.</summary>
        public string Describe()
        {
            // Unknown enum values show as "?" instead of throwing.
            var name = Property switch
            {
                SelectionFilterProperty.EntityType => "TYPE",
                SelectionFilterProperty.Layer => "LAYER",
                SelectionFilterProperty.Color => "COLOR",
                SelectionFilterProperty.Linetype => "LTYPE",
                SelectionFilterProperty.Lineweight => "LWEIGHT",
                SelectionFilterProperty.CustomProperty => "PROP",
                _ => "?"
            };
            var op = Operator == SelectionFilterOperator.NotEqual ? "!=" : "=";
            return $"{name}{op}{Value}";
        }

        /// <summary>
        /// Copying through the constructor gives the clone its own caches, so parsing one never
        /// changes another.
        /// </summary>
        public SelectionFilterCondition Clone() => new SelectionFilterCondition(Property, Operator, Value);
    }

    /// <summary>Tổ hợp các điều kiện chọn, nối bằng VA hoặc HOAC.</summary>
    public sealed class SelectionFilterSet
    {
        public SelectionFilterCombine Combine { get; set; }

        public List<SelectionFilterCondition> Conditions { get; set; } = new List<SelectionFilterCondition>();

        public bool IsEmpty => Conditions.Count == 0;

        /// <summary>Tổ hợp không có điều kiện nào khớp mọi đối tượng.</summary>
        public bool Matches(Entity entity, ProjectDocument doc)
        {
            // An empty set matches everything, under both AND and OR.
            if (Conditions.Count == 0) return true;
            return Combine == SelectionFilterCombine.Or
                ? Conditions.Any(c => c.Matches(entity, doc))
                : Conditions.All(c => c.Matches(entity, doc));
        }

        /// <summary>Mô tả cả tổ hợp — <c>TYPE=LINE VA LAYER=TuongXay</c>.</summary>
        public string Describe()
        {
            if (Conditions.Count == 0) return "mọi đối tượng";
            return string.Join(Combine == SelectionFilterCombine.Or ? " HOAC " : " VA ", Conditions.Select(c => c.Describe()));
        }

        /// <summary>
        /// Deep copy: later edits to conditions in the copy never reach the original.
        /// </summary>
        public SelectionFilterSet Clone() => new SelectionFilterSet
        {
            Combine = Combine,
            Conditions = Conditions.Select(c => c.Clone()).ToList()
        };
    }

    /// <summary>Tổ hợp đã đặt tên để gọi lại bằng câu hỏi ngắn.</summary>
    public sealed class SelectionFilterLibrary
    {
        /// <summary>Tổ hợp đã lưu, theo tên — so khớp tên không phân biệt hoa thường.</summary>
        public Dictionary<string, SelectionFilterSet> Filters { get; set; } =
            new Dictionary<string, SelectionFilterSet>(StringComparer.OrdinalIgnoreCase);

        public int Count => Filters.Count;

        public IEnumerable<string> Names() => Filters.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase);

        public bool Save(string name, SelectionFilterSet set)
        {
            // Names are trimmed; with the case-insensitive dictionary, " Tuong " and "tuong" save
            // to the same entry and the later save replaces the earlier one.
            var key = name?.Trim() ?? "";
            if (key.Length == 0) return false;
            // A clone is stored so later edits to the caller's set do not change the saved filter.
            Filters[key] = set.Clone();
            return true;
        }

        public bool TryGet(string name, out SelectionFilterSet set)
        {
            // On failure the caller still gets an empty set, never null; an empty set matches
            // every entity.
            set = new SelectionFilterSet();
            var key = name?.Trim() ?? "";
            if (key.Length == 0 || !Filters.TryGetValue(key, out var stored)) return false;
            // The stored filter is handed out as a copy so callers cannot change the library by
            // editing the result.
            set = stored.Clone();
            return true;
        }

        /// <summary>
        /// Remove uses the same trimming as Save, so a name with spaces around it still finds its
        /// entry.
        /// </summary>
        public bool Remove(string name) => Filters.Remove(name?.Trim() ?? "");
    }
}
