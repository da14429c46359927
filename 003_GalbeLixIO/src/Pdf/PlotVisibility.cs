using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;

namespace GalbeLix.IO.Pdf;

/// <summary>Vật có ra giấy không: vật không bị ẩn, lớp của nó đang hiện (bật, không đóng băng) và được phép in.</summary>
public static class PlotVisibility
{
    public static bool IsPlottable(ProjectDocument doc, Entity ent, DraftingSettings? settings)
    {
        if (ent.IsHidden) return false;
        var lop = doc.Layers.FirstOrDefault(l => l.Id == ent.LayerId);
        // A layer id that no layer carries does not hide the entity.
        return lop is null || (lop.IsVisible && lop.IsPlottable);
    }
}
