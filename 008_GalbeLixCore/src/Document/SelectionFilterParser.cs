using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using System;
using System.Linq;

namespace GalbeLix.Core.Document
{
    /// <summary>
    /// Turns a one-line filter expression into a condition set plus a scope, rejecting the whole
    /// line on any bad token.
    /// </summary>
    public static class SelectionFilterParser
    {
        /// <summary>Khóa chọn phạm vi duyệt — <c>SCOPE=CA</c> hoặc <c>SCOPE=TAP</c>.</summary>
        public const string ScopeKeyword = "SCOPE";

        /// <summary>
        /// Phân tích câu trả lời dạng “<c>TYPE=LINE LAYER=TuongXay</c>” hoặc “<c>COLOR=RED OR LAYER=1</c>” hoặc
        /// “<c>MAU=DO VA LAYER=TuongXay</c>” thành một <see cref="SelectionFilterSet"/>.
        /// <paramref name="input"/> là tham số có sẵn trên dòng lệnh (như <see cref="QSelectCommand"/>) — không hỏi
        /// thêm, và trả <c>false</c> kèm lời giải thích khi bất kỳ điều kiện nào không hiểu được, giống /qselect,
        /// giúp lô lệnh tự động không bị điều kiện mơ hồ làm thao tác sai cả một tập đối tượng.
        /// </summary>
        public static bool TryParse(string input, ProjectDocument doc, string commandName, out SelectionFilterSet set,
            out SelectionFilterScope scope, out string error)
        {
            set = new SelectionFilterSet();
            scope = SelectionFilterScope.Drawing;
            error = null;

            var raw = input ?? "";
            // Splitting on whitespace means keys and values cannot contain spaces; "LAYER = X"
            // becomes three tokens and is rejected.
            var tokens = raw.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (tokens.Length == 0)
            {
                error = $"{commandName}: chưa có điều kiện nào — gõ dạng KHÓA=GIÁ TRỊ.";
                return false;
            }

            // Null means no combine word was seen; the set then defaults to AND, so "TYPE=LINE
            // LAYER=A" needs both conditions.
            bool? combine = null;
            foreach (var token in tokens)
            {
                if (IsCombineWord(token, out var isOr))
                {
                    // Repeating the same word is allowed; mixing AND and OR in one line is
                    // rejected because there is no precedence to apply.
                    if (combine.HasValue && combine.Value != isOr)
                    {
                        error = $"{commandName}: một lần lọc chỉ dùng VA hoặc HOAC, không trộn cả hai.";
                        return false;
                    }
                    combine = isOr;
                    continue;
                }

                if (!TrySplitToken(token, out var key, out var op, out var value))
                {
                    error = $"{commandName}: không hiểu '{token}' — gõ dạng KHÓA=GIÁ TRỊ.";
                    return false;
                }
                // Also rejects "TYPE=" and "TYPE!=" with nothing after the operator.
                if (value.Length == 0)
                {
                    error = $"{commandName}: thiếu giá trị cho '{key}'.";
                    return false;
                }

                // Phạm vi không phải điều kiện đối tượng — nó cho biết tập nào được duyệt, nên nhận dạng riêng ở
                // đây, trước lúc gọi TryParseProperty (vốn sẽ từ chối SCOPE như một khóa không hỗ trợ).
                if (string.Equals(key, ScopeKeyword, StringComparison.OrdinalIgnoreCase) || string.Equals(key, "PHAMVI", StringComparison.OrdinalIgnoreCase))
                {
                    if (!TryParseScope(value, out scope))
                    {
                        error = $"{commandName}: phạm vi dùng CA (toàn bản vẽ) hoặc TAP (tập đang chọn).";
                        return false;
                    }
                    continue;
                }

                if (!TryParseProperty(key, out var property))
                {
                    error = $"{commandName}: khóa không hỗ trợ '{key}' (TYPE, LAYER, COLOR, LTYPE, LWEIGHT, PROP, SCOPE).";
                    return false;
                }
                // TryValidateValue sets error itself, so the message is passed straight back.
                if (!TryValidateValue(property, value, doc, commandName, out error)) return false;

                // Only the raw text is stored; the colour and weight are parsed again lazily in
                // the condition.
                set.Conditions.Add(new SelectionFilterCondition(property, op, value));
            }

            // A line holding only SCOPE or combine words gives no conditions and is rejected
            // rather than selecting everything.
            if (set.Conditions.Count == 0)
            {
                error = $"{commandName}: chưa có điều kiện nào — gõ dạng KHÓA=GIÁ TRỊ.";
                return false;
            }
            set.Combine = combine == true ? SelectionFilterCombine.Or : SelectionFilterCombine.And;
            return true;
        }

        private static bool IsCombineWord(string token, out bool isOr)
        {
            switch (token.Trim().ToUpperInvariant())
            {
                case "VA": case "AND": case "&": isOr = false; return true;
                case "HOAC": case "OR": case "|": isOr = true; return true;
                default: isOr = false; return false;
            }
        }

        /// <summary><c>KEY = VALUE</c> hoặc <c>KEY != VALUE</c>. Tách <c>!=</c> ra trước <c>=</c> thường vì tìm thấy <c>=</c> trước từ bên trái rồi sẽ bỏ sót dấu phủ định.</summary>
        private static bool TrySplitToken(string token, out string key, out SelectionFilterOperator op, out string value)
        {
            key = ""; value = "";
            op = SelectionFilterOperator.Equal;

            var notEqual = token.IndexOf("!=", StringComparison.Ordinal);
            // "<>" is accepted as another spelling of not-equal and is also two characters long,
            // so the same +2 offset works.
            if (notEqual < 0) notEqual = token.IndexOf("<>", StringComparison.Ordinal);
            // A "!=" at position 0 has no key and falls through to the '=' search, which then also
            // fails because '=' is at position 1 with the key "!".
            if (notEqual > 0)
            {
                key = token[..notEqual].Trim();
                value = token[(notEqual + 2)..].Trim();
                op = SelectionFilterOperator.NotEqual;
                return key.Length > 0;
            }

            var equal = token.IndexOf('=');
            // Position 0 means an empty key, as in "=LINE"; that is rejected here.
            if (equal <= 0) return false;
            key = token[..equal].Trim();
            value = token[(equal + 1)..].Trim();
            return key.Length > 0;
        }

        private static bool TryParseProperty(string key, out SelectionFilterProperty property)
        {
            switch (key.Trim().ToUpperInvariant())
            {
                case "TYPE": case "LOAI": case "T": property = SelectionFilterProperty.EntityType; return true;
                case "LAYER": case "LA": case "LOP": case "L": property = SelectionFilterProperty.Layer; return true;
                case "COLOR": case "MAU": case "C": property = SelectionFilterProperty.Color; return true;
                case "LTYPE": case "LT": case "NET": property = SelectionFilterProperty.Linetype; return true;
                case "LW": case "DAY": case "LWEIGHT": property = SelectionFilterProperty.Lineweight; return true;
                case "PROP": case "TT": case "THUOCTINH": property = SelectionFilterProperty.CustomProperty; return true;
            }
            property = SelectionFilterProperty.EntityType;
            return false;
        }

        /// <summary>Từ tiếng Việt (CA/BANVE, TAP/CHON) hoặc tiếng Anh (ALL/DRAWING, SEL/SELECTION) đều nhận.</summary>
        private static bool TryParseScope(string value, out SelectionFilterScope scope)
        {
            switch (value.Trim().ToUpperInvariant())
            {
                case "CA": case "ALL": case "BANVE": case "DRAWING":
                    scope = SelectionFilterScope.Drawing;
                    return true;
                case "TAP": case "SEL": case "CHON": case "SELECTION":
                    scope = SelectionFilterScope.CurrentSelection;
                    return true;
            }
            scope = SelectionFilterScope.Drawing;
            return false;
        }

        /// <summary>Kiểm tra giá trị ngay lúc đọc (câu trả lời / tham số dòng lệnh), không đợi đến lúc chọn đối tượng mới phát hiện sai.</summary>
        private static bool TryValidateValue(SelectionFilterProperty property, string value, ProjectDocument doc, string commandName, out string error)
        {
            error = null;
            switch (property)
            {
                case SelectionFilterProperty.EntityType:
                    // ALL is a known kind but would select every entity, so it is refused
                    // explicitly before the known-name check.
                    if (QSelectCommand.TryParseEntityKind(value, out var kind) && kind == QSelectEntityKind.All)
                    {
                        error = $"{commandName}: TYPE cần một loại cụ thể, ALL không lọc gì.";
                        return false;
                    }
                    if (!SelectionFilterEngine.IsKnownTypeName(doc, value))
                    {
                        error = $"{commandName}: không nhận diện loại '{value}'.";
                        return false;
                    }
                    return true;

                case SelectionFilterProperty.Layer:
                    if (!doc.Layers.Any(l => string.Equals(l.Name, value, StringComparison.OrdinalIgnoreCase)))
                    {
                        error = $"{commandName}: không thấy layer '{value}'.";
                        return false;
                    }
                    return true;

                case SelectionFilterProperty.Color:
                    if (!AciColor.TryParse(value, out _, out _))
                    {
                        error = $"{commandName}: màu '{value}' không hợp lệ — dùng 0, 1–255, 256 hoặc tên màu.";
                        return false;
                    }
                    return true;

                case SelectionFilterProperty.Lineweight:
                    if (!SelectionFilterEngine.TryParseLineweight(value, out _))
                    {
                        error = $"{commandName}: bề dày nét '{value}' không hợp lệ — nhập số mm không âm.";
                        return false;
                    }
                    return true;

                case SelectionFilterProperty.CustomProperty:
                    // Checked against the key only; the part after '=' is free text and is not
                    // validated.
                    SelectionFilterCondition.SplitProperty(value, out var key, out _);
                    if (key.Length == 0)
                    {
                        error = $"{commandName}: PROP cần dạng PROP=TÊN=GIÁ TRỊ, hoặc PROP=TÊN để lấy mọi đối tượng có mang thuộc tính đó.";
                        return false;
                    }
                    // Tên thuộc tính chưa đối tượng nào mang thường là gõ nhầm — từ chối ngay.
                    if (!doc.ActiveEntities.Any(e => e.Properties.ContainsKey(key)))
                    {
                        error = $"{commandName}: chưa đối tượng nào trong bản vẽ mang thuộc tính '{key}' — kiểm tra lại tên (PROPLIST để xem, PROPSET để gán).";
                        return false;
                    }
                    return true;
            }
            // Linetype falls through here unchecked: any name is accepted, and one no entity uses
            // just selects nothing.
            return true;
        }
    }
}
