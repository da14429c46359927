using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Document;

/// <summary>
/// UCS đang dùng: của khung nhìn giấy đang kích hoạt (mỗi khung nhìn giữ UCS riêng), không thì UCS mô hình
/// của tài liệu (<see cref="ProjectDocument.UcsOrigin"/>, <see cref="ProjectDocument.UcsAngleDeg"/>).
/// </summary>
public static class ViewportUcs
{
    public static Ucs2D Resolve(ProjectDocument doc, DraftingSettings? settings) =>
        doc.ActivePaperViewportId is { } id && PaperViewports.Find(doc, id) is { } vp
            ? vp.Ucs
            : new Ucs2D(doc.UcsOrigin, doc.UcsAngleDeg);

    public static void Apply(ProjectDocument doc, DraftingSettings? settings, Ucs2D ucs)
    {
        if (doc.ActivePaperViewportId is { } id && PaperViewports.Find(doc, id) is { } vp)
        {
            PaperViewports.Replace(doc, vp with { UcsOrigin = ucs.Origin, UcsAngleDeg = ucs.AngleDeg });
            return;
        }
        doc.UcsOrigin = ucs.Origin;
        doc.UcsAngleDeg = ucs.AngleDeg;
    }

    /// <summary>Gán UCS cho khung nhìn giấy đang kích hoạt, không thì khung nhìn cuối; false khi chưa có khung nhìn giấy.</summary>
    public static bool ApplyToActiveOrLast(ProjectDocument doc, Ucs2D ucs) =>
        PaperViewports.FindActiveOrLast(doc) is { } vp
        && PaperViewports.Replace(doc, vp with { UcsOrigin = ucs.Origin, UcsAngleDeg = ucs.AngleDeg });
}
