/*
 * Maps CAD command names to the resource keys for each part of a Ribbon tooltip.
 * RibbonTip.GanChoNut looks up the command name found for a button; a null name is looked up as
 * "", which never matches. The matching Muc goes into RibbonTipInfo, whose LamMoi turns each key
 * into text with TryFindResource, or "" when the key is not found. Only keys are stored here, so
 * text comes from whatever resources are loaded when the tooltip opens. A command with no entry,
 * such as MOUSETRAP, gets a null Muc, and its title falls back to the old tooltip, then the button
 * caption, then the command name.
 */
using System;
using System.Collections.Generic;

namespace GalbeLix.App
{
    /// <summary>
    /// Lookup uses OrdinalIgnoreCase, so Lenh="dimlinear" and Tag="DimLinear" both find the
    /// DIMLINEAR entry, while Tag values must still pass RibbonTip's name pattern first. The
    /// initializer sets entries through the indexer, so a repeated key replaces the earlier entry
    /// without an exception. Exposing the table as IReadOnlyDictionary keeps callers to TryGetValue
    /// and reads. Each entry follows the pattern RT_&lt;NAME&gt;_T, RT_&lt;NAME&gt;_S and
    /// RT_&lt;NAME&gt;_L for title, short and long text. A key missing from Application.Resources
    /// only blanks that part: an empty short or long text is collapsed by NganHien or DaiHien, and
    /// an empty title falls back as above.
    /// </summary>
    internal static class RibbonTipBang
    {
        /// <summary>Bảng chú giải theo tên lệnh (không phân biệt hoa thường); mỗi mục
        /// chứa khoá tài nguyên tra ở Application.Resources.</summary>
        internal static readonly IReadOnlyDictionary<string, Muc> Bang =
            new Dictionary<string, Muc>(StringComparer.OrdinalIgnoreCase)
            {
                ["LINE"]        = new("RT_LINE_T",        "RT_LINE_S",        "RT_LINE_L"),
                ["PLINE"]       = new("RT_PLINE_T",       "RT_PLINE_S",       "RT_PLINE_L"),
                ["CIRCLE"]      = new("RT_CIRCLE_T",      "RT_CIRCLE_S",      "RT_CIRCLE_L"),
                ["ARC"]         = new("RT_ARC_T",         "RT_ARC_S",         "RT_ARC_L"),
                ["RECTANG"]     = new("RT_RECTANG_T",     "RT_RECTANG_S",     "RT_RECTANG_L"),
                ["POLYGON"]     = new("RT_POLYGON_T",     "RT_POLYGON_S",     "RT_POLYGON_L"),
                ["ELLIPSE"]     = new("RT_ELLIPSE_T",     "RT_ELLIPSE_S",     "RT_ELLIPSE_L"),
                ["HATCH"]       = new("RT_HATCH_T",       "RT_HATCH_S",       "RT_HATCH_L"),
                ["MOVE"]        = new("RT_MOVE_T",        "RT_MOVE_S",        "RT_MOVE_L"),
                ["ROTATE"]      = new("RT_ROTATE_T",      "RT_ROTATE_S",      "RT_ROTATE_L"),
                ["TRIM"]        = new("RT_TRIM_T",        "RT_TRIM_S",        "RT_TRIM_L"),
                ["COPY"]        = new("RT_COPY_T",        "RT_COPY_S",        "RT_COPY_L"),
                ["MIRROR"]      = new("RT_MIRROR_T",      "RT_MIRROR_S",      "RT_MIRROR_L"),
                ["FILLET"]      = new("RT_FILLET_T",      "RT_FILLET_S",      "RT_FILLET_L"),
                ["STRETCH"]     = new("RT_STRETCH_T",     "RT_STRETCH_S",     "RT_STRETCH_L"),
                ["SCALE"]       = new("RT_SCALE_T",       "RT_SCALE_S",       "RT_SCALE_L"),
                ["ARRAY"]       = new("RT_ARRAY_T",       "RT_ARRAY_S",       "RT_ARRAY_L"),
                ["ERASE"]       = new("RT_ERASE_T",       "RT_ERASE_S",       "RT_ERASE_L"),
                ["EXPLODE"]     = new("RT_EXPLODE_T",     "RT_EXPLODE_S",     "RT_EXPLODE_L"),
                ["OFFSET"]      = new("RT_OFFSET_T",      "RT_OFFSET_S",      "RT_OFFSET_L"),
                ["TEXT"]        = new("RT_TEXT_T",        "RT_TEXT_S",        "RT_TEXT_L"),
                ["DIM"]         = new("RT_DIM_T",         "RT_DIM_S",         "RT_DIM_L"),
                ["DIMLINEAR"]   = new("RT_DIMLINEAR_T",   "RT_DIMLINEAR_S",   "RT_DIMLINEAR_L"),
                ["MLEADER"]     = new("RT_MLEADER_T",     "RT_MLEADER_S",     "RT_MLEADER_L"),
                ["TABLE"]       = new("RT_TABLE_T",       "RT_TABLE_S",       "RT_TABLE_L"),
                ["LAYER"]       = new("RT_LAYER_T",       "RT_LAYER_S",       "RT_LAYER_L"),
                ["LAYOFF"]      = new("RT_LAYOFF_T",      "RT_LAYOFF_S",      "RT_LAYOFF_L"),
                ["LAYISO"]      = new("RT_LAYISO_T",      "RT_LAYISO_S",      "RT_LAYISO_L"),
                ["LAYFRZ"]      = new("RT_LAYFRZ_T",      "RT_LAYFRZ_S",      "RT_LAYFRZ_L"),
                ["LAYLCK"]      = new("RT_LAYLCK_T",      "RT_LAYLCK_S",      "RT_LAYLCK_L"),
                ["LAYON"]       = new("RT_LAYON_T",       "RT_LAYON_S",       "RT_LAYON_L"),
                ["LAYUNISO"]    = new("RT_LAYUNISO_T",    "RT_LAYUNISO_S",    "RT_LAYUNISO_L"),
                ["LAYTHW"]      = new("RT_LAYTHW_T",      "RT_LAYTHW_S",      "RT_LAYTHW_L"),
                ["LAYULK"]      = new("RT_LAYULK_T",      "RT_LAYULK_S",      "RT_LAYULK_L"),
                ["LAYMCUR"]     = new("RT_LAYMCUR_T",     "RT_LAYMCUR_S",     "RT_LAYMCUR_L"),
                ["LAYMCH"]      = new("RT_LAYMCH_T",      "RT_LAYMCH_S",      "RT_LAYMCH_L"),
                ["INSERT"]      = new("RT_INSERT_T",      "RT_INSERT_S",      "RT_INSERT_L"),
                ["BLOCK"]       = new("RT_BLOCK_T",       "RT_BLOCK_S",       "RT_BLOCK_L"),
                ["BEDIT"]       = new("RT_BEDIT_T",       "RT_BEDIT_S",       "RT_BEDIT_L"),
                ["EATTEDIT"]    = new("RT_EATTEDIT_T",    "RT_EATTEDIT_S",    "RT_EATTEDIT_L"),
                ["MATCHPROP"]   = new("RT_MATCHPROP_T",   "RT_MATCHPROP_S",   "RT_MATCHPROP_L"),
                ["GROUP"]       = new("RT_GROUP_T",       "RT_GROUP_S",       "RT_GROUP_L"),
                ["UNGROUP"]     = new("RT_UNGROUP_T",     "RT_UNGROUP_S",     "RT_UNGROUP_L"),
                ["GROUPEDIT"]   = new("RT_GROUPEDIT_T",   "RT_GROUPEDIT_S",   "RT_GROUPEDIT_L"),
                ["MEASUREGEOM"] = new("RT_MEASUREGEOM_T", "RT_MEASUREGEOM_S", "RT_MEASUREGEOM_L"),
                ["QSELECT"]     = new("RT_QSELECT_T",     "RT_QSELECT_S",     "RT_QSELECT_L"),
                ["SELECTALL"]   = new("RT_SELECTALL_T",   "RT_SELECTALL_S",   "RT_SELECTALL_L"),
                ["QUICKCALC"]   = new("RT_QUICKCALC_T",   "RT_QUICKCALC_S",   "RT_QUICKCALC_L"),
                ["PASTECLIP"]   = new("RT_PASTECLIP_T",   "RT_PASTECLIP_S",   "RT_PASTECLIP_L"),
                ["COPYCLIP"]    = new("RT_COPYCLIP_T",    "RT_COPYCLIP_S",    "RT_COPYCLIP_L"),
                ["CUTCLIP"]     = new("RT_CUTCLIP_T",     "RT_CUTCLIP_S",     "RT_CUTCLIP_L"),
            };

        /// <summary>Mục chú giải của một nút Ribbon: khoá tài nguyên cho Tiêu đề,
        /// mô tả Ngắn và mô tả Dài, tra ở Application.Resources.</summary>
        internal sealed record Muc(string Tieude, string Ngan, string Dai);
    }
}
