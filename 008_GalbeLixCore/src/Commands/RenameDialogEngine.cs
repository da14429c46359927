using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Đổi tên đối tượng đặt tên của bản vẽ — engine nối với hộp thoại
/// RENAME (các nhóm: block, kiểu chữ, kiểu ghi kích thước, layer, linetype, multileader style, table style, UCS/Viewports/Views).
/// </summary>
public static class RenameDialogEngine
{
    /// <summary>Ký tự không hợp lệ trong tên (theo BricsCAD).</summary>
    public const string InvalidChars = "<>/\\\":;?*|,=`";
    /// <summary>Độ dài tên tối đa.</summary>
    public const int MaxNameLength = 255;
    /// <summary>Linetype hệ thống, không được phép đổi tên.</summary>
    private static readonly string[] SystemLinetypes = { "Continuous", "ByLayer", "ByBlock" };

    /// <summary>
    /// Every name lookup in the engine ignores case, so "Wall" and "WALL" count as the same name.
    /// </summary>
    private static bool Same(string left, string right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>Danh sách tên mục của 1 nhóm (sắp xếp không phân biệt hoa/thường).</summary>
    public static IReadOnlyList<string> Items(ProjectDocument doc, RenameCategory loai)
    {
        // Layer "0", dependent layers, the system linetypes and the "Standard" multileader and
        // table styles are left out here. Because Validate and Apply find the old name through
        // Items, those entries can never be renamed.
        IEnumerable<string> dsTen = loai switch
        {
            RenameCategory.Blocks => doc.Blocks.Keys,
            RenameCategory.DimStyles => doc.DimStyles.Styles.Keys,
            RenameCategory.Layers => doc.Layers.Where(l => !Same(l.Name, "0") && !LopThamChieu.LaLopPhuThuoc(l)).Select(l => l.Name),
            RenameCategory.Linetypes => doc.Linetypes.Types.Keys.Where(k => !SystemLinetypes.Any(s => Same(s, k))),
            RenameCategory.MultileaderStyles => doc.MLeaderStyles.Styles.Keys.Where(k => !Same(k, "Standard")),
            RenameCategory.TableStyles => doc.TableStyles.Styles.Keys.Where(k => !Same(k, "Standard")),
            RenameCategory.TextStyles => doc.TextStyles.Styles.Keys,
            RenameCategory.Ucs => doc.NamedUcs.Keys,
            RenameCategory.Viewports => doc.NamedViewportConfigs.Keys,
            RenameCategory.Views => doc.NamedViews.Keys,
            _ => Array.Empty<string>(),
        };
        // Names are sorted ignoring case first, then ordinally, so names that differ only by case
        // still come out in a stable order.
        return dsTen.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ThenBy(n => n, StringComparer.Ordinal).ToList();
    }

    /// <summary>Toàn bộ tên đang tồn tại của nhóm (kể cả layer "0" và linetype hệ thống) — dùng để kiểm tra trùng tên.</summary>
    private static IEnumerable<string> AllNames(ProjectDocument doc, RenameCategory loai) => loai switch
    {
        RenameCategory.Layers => doc.Layers.Select(l => l.Name),
        RenameCategory.Linetypes => doc.Linetypes.Types.Keys.Concat(SystemLinetypes),
        RenameCategory.TableStyles => doc.TableStyles.Styles.Keys.Append("Standard"),
        RenameCategory.MultileaderStyles => doc.MLeaderStyles.Styles.Keys.Append("Standard"),
        _ => Items(doc, loai),
    };

    /// <summary>Tên hợp lệ: tối đa 255 ký tự, không rỗng, không chứa ký tự cấm.</summary>
    public static bool IsValidName(string name)
    {
        var n = (name ?? "").Trim();
        // Whitespace around the name is trimmed before the length check, so "  " is rejected as
        // empty and 255 is counted without padding.
        return n.Length is > 0 and <= MaxNameLength
               && !n.Any(c => InvalidChars.Contains(c) || char.IsControl(c));
    }

    /// <summary>Kiểm tra đổi tên: cũ phải tồn tại, mới hợp lệ và không trùng tên khác (so sánh không phân biệt hoa/thường).</summary>
    public static RenameOutcome Validate(ProjectDocument doc, RenameCategory loai, string oldName, string newName)
    {
        var cu = (oldName ?? "").Trim();
        // Lookup goes through Items, so excluded names such as layer "0" return InvalidOld even
        // though they exist.
        if (!Items(doc, loai).Any(n => Same(n, cu))) return RenameOutcome.InvalidOld;
        if (!IsValidName(newName)) return RenameOutcome.InvalidNew;
        var moi = newName.Trim();
        var tenThat = Items(doc, loai).First(n => Same(n, cu));   // tên đang tồn tại thực sự (khác cách gõ)
        if (tenThat.Equals(moi, StringComparison.Ordinal)) return RenameOutcome.SameName;
        // A different name must not collide with any existing name, including the excluded ones
        // from AllNames, so nothing can be renamed to "Continuous" or "Standard".
        if (!Same(tenThat, moi) && AllNames(doc, loai).Any(n => Same(n, moi))) return RenameOutcome.DuplicateNew;
        // A case-only change such as "Wall" to "WALL" is allowed. It is a duplicate only when
        // another entry also matches ignoring case, giving more than one hit.
        if (Same(tenThat, moi) && AllNames(doc, loai).Count(n => Same(n, moi)) > 1) return RenameOutcome.DuplicateNew;
        return RenameOutcome.Ok;
    }

    /// <summary>Đổi tên và cập nhật mọi tham chiếu/cờ "hiện tại" trong tài liệu. Trả về false nếu không áp dụng được (không tìm thấy/không đổi gì).</summary>
    public static bool Apply(ProjectDocument doc, RenameCategory loai, string oldName, string newName)
    {
        // The trimmed old name is matched without case, and the stored spelling is what gets
        // renamed. Apply does not re-run Validate, so callers must validate first.
        var cu = Items(doc, loai).FirstOrDefault(n => Same(n, oldName.Trim()));
        var moi = newName.Trim();
        if (cu == null || cu.Equals(moi, StringComparison.Ordinal)) return false;   // không khớp / không đổi gì

        switch (loai)
        {
            case RenameCategory.Blocks:
                // If the normal block rename fails, the case-only fallback is tried. It also
                // returns false when the names differ by more than case.
                if (DocumentRename.TryRenameBlock(doc, cu, moi, out _)) return true;
                return RenameKeyOnlyCase(doc.Blocks, cu, moi, d => d.Name = moi,
                    () => DocumentRename.UpdateBlockReferences(doc, cu, moi));

            case RenameCategory.Layers:
            {
                    var l = doc.Layers.First(x => Same(x.Name, cu));
                    // The layer is renamed in place on its object, and layer states are updated by
                    // Id rather than by the old name.
                    l.Name = moi;
                    DocumentRename.UpdateLayerStateNames(doc, l.Id, moi);
                    return true;
                }

            case RenameCategory.TextStyles:
            {
                    // The text style key is swapped, then every reference is updated: current
                    // style, texts, attribute definitions, per-reference attribute overrides and
                    // linetype elements that name the style.
                    MoKhoa(doc.TextStyles.Styles, cu, moi, d => d.Name = moi);
                    if (Same(doc.TextStyles.CurrentStyleName, cu)) doc.TextStyles.CurrentStyleName = moi;
                    foreach (var v in TatCaVat(doc))
                    {
                        if (v is CadText t && Same(t.StyleName, cu)) t.StyleName = moi;
                        else if (v is CadAttributeDef a && Same(a.StyleName, cu)) a.StyleName = moi;
                        else if (v is CadBlockReference b)
                            foreach (var o in b.AttributeOverrides.Values.Where(o => Same(o.StyleName, cu))) o.StyleName = moi;
                    }
                    foreach (var x in doc.Linetypes.Types.Values.SelectMany(t => t.Elements).Where(x => Same(x.Style, cu))) x.Style = moi;
                    return true;
                }

            case RenameCategory.DimStyles:
            {
                    MoKhoa(doc.DimStyles.Styles, cu, moi, d => d.Name = moi);
                    if (Same(doc.DimStyles.CurrentStyleName, cu)) doc.DimStyles.CurrentStyleName = moi;
                    foreach (var d in TatCaVat(doc).OfType<CadDimension>().Where(d => Same(d.StyleName, cu))) d.StyleName = moi;
                    return true;
                }

            case RenameCategory.Linetypes:
            {
                    MoKhoa(doc.Linetypes.Types, cu, moi, d => d.Name = moi);
                    if (Same(doc.Linetypes.CurrentLinetypeName, cu)) doc.Linetypes.CurrentLinetypeName = moi;
                    // Both entities and layers that name the linetype are updated, so ByLayer
                    // lookups still resolve after the rename.
                    foreach (var v in TatCaVat(doc).Where(v => Same(v.LinetypeName, cu))) v.LinetypeName = moi;
                    foreach (var l in doc.Layers.Where(l => Same(l.Linetype, cu))) l.Linetype = moi;
                    return true;
                }

            case RenameCategory.MultileaderStyles:
            {
                    MoKhoa(doc.MLeaderStyles.Styles, cu, moi, d => d.Name = moi);
                    // Only the current-style name is updated for multileader styles; no entity
                    // references are changed here.
                    if (Same(doc.MLeaderStyles.CurrentStyleName, cu)) doc.MLeaderStyles.CurrentStyleName = moi;
                    return true;
                }

            case RenameCategory.TableStyles:
            {
                    MoKhoa(doc.TableStyles.Styles, cu, moi, d => d.Name = moi);
                    if (Same(doc.TableStyles.CurrentStyleName, cu)) doc.TableStyles.CurrentStyleName = moi;
                    foreach (var t in TableStyleDialogEngine.Tables(doc).Where(x => Same(x.StyleName, cu))) t.StyleName = moi;
                    return true;
                }

            case RenameCategory.Ucs:
                MoKhoa(doc.NamedUcs, cu, moi);
                return true;

            case RenameCategory.Viewports:
                MoKhoa(doc.NamedViewportConfigs, cu, moi);
                return true;

            case RenameCategory.Views:
                MoKhoa(doc.NamedViews, cu, moi);
                return true;

            default:
                return false;
        }
    }

    /// <summary>Đổi khoá khi tên mới chỉ khác tên cũ về chữ hoa/thường; trả về false nếu không phải trường hợp đó hoặc khoá cũ không có.</summary>
    private static bool RenameKeyOnlyCase<T>(Dictionary<string, T> kho, string cu, string moi, Action<T> datTen, Action capNhatThamChieu)
    {
        if (!Same(cu, moi) || !kho.TryGetValue(cu, out var def)) return false;
        // The old key is removed before the new one is written, which keeps a case-only change
        // from leaving both keys in place.
        kho.Remove(cu);
        kho[moi] = def;
        datTen(def);
        capNhatThamChieu();
        return true;
    }

    private static void MoKhoa<T>(Dictionary<string, T> kho, string cu, string moi, Action<T>? datTen = null)
    {
        // The stored key is found without case. First throws if no key matches, so the caller must
        // have confirmed the name exists.
        var cuThuc = kho.Keys.First(k => Same(k, cu));
        var giaTri = kho[cuThuc];
        kho.Remove(cuThuc);
        kho[moi] = giaTri;
        datTen?.Invoke(giaTri);
    }

    /// <summary>Mọi vật thể trong tài liệu (kể cả vật bên trong block) — dùng để tra cứu/đổi tham chiếu tên style, linetype.</summary>
    private static IEnumerable<Entity> TatCaVat(ProjectDocument doc) =>
        doc.Constructs.SelectMany(c => c.Entities).Concat(doc.Blocks.Values.SelectMany(b => b.Entities));
}
