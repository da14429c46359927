using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.App;

/// <summary>
/// Một dòng của bảng chèn: giữ tên, số nét và tệp nguồn của khối; hình xem trước chỉ được dựng
/// khi được hỏi lần đầu.
/// </summary>
public sealed class InsertPaletteItem
{
    private readonly ProjectDocument _doc;
    private readonly Func<BlockDefinition?> _layDef;
    private Geometry? _hinh;
    private bool _daDung;

    public InsertPaletteItem(
        ProjectDocument doc, BlockDefinition def, InsertPaletteRow dong)
        : this(doc, () => def, dong)
    {
    }

    public InsertPaletteItem(
        ProjectDocument doc, Func<BlockDefinition?> layDef, InsertPaletteRow dong)
    {
        _doc = doc;
        _layDef = layDef;
        Ten = dong.Name;
        SoNet = dong.EntityCount;
        NguonTep = dong.SourcePath;
    }

    public string Ten { get; }
    public int SoNet { get; }
    public string? NguonTep { get; }

    public InsertPaletteEntry Muc => new(Ten, NguonTep);

    /// <summary>
    /// A negative count means unknown, so the tooltip shows the name and, if present, the source
    /// file instead of a count.
    /// </summary>
    public string ChuGoiY => SoNet < 0
        ? (NguonTep == null ? Ten : Ten + "\n" + NguonTep)
        : $"{Ten} ({SoNet})";

    /// <summary>Hình xem trước: dựng ở lần đọc đầu rồi ghi nhớ, kể cả khi không lấy được khối.</summary>
    public Geometry? Hinh
    {
        get
        {
            // The flag, not a null check, records that building was tried, so a missing block is
            // not looked up again.
            if (!_daDung)
            {
                var def = _layDef();
                // Thumbnail is 56 by 44; the block is fetched only now, so a later-loaded
                // definition can still be used.
                _hinh = def == null ? null : InsertPaletteWindow.TaoHinh(_doc, def, 56, 44);
                _daDung = true;
            }
            return _hinh;
        }
    }
}
