/*
 * Creates, finds and changes the paper viewports held in ProjectDocument.PaperViewports, and
 * formats MVIEW messages about them. Records are never edited in place. Each change builds a new
 * record with `with` and goes through Replace, which swaps it in at the same index. Replace also
 * copies a positive scale into doc.ActiveViewportScale when the viewport is the active one. Zoom
 * and pan need a real, unlocked active viewport. Fitting falls back to the last viewport.
 * PaperViewportCamera does all the camera math.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Document;

public static class PaperViewports
{
    /// <summary>
    /// Orders the corners the same way as clip rectangles, so the two agree on min and max.
    /// </summary>
    public static (Vec2 Min, Vec2 Max) NormalizeRect(Vec2 a, Vec2 b)
        => ViewportClipOverrides.NormalizeClipRect(a, b);

    public static bool IsValidRect(Vec2 min, Vec2 max)
        => ViewportClipOverrides.IsValidClipRect(min, max, 1e-6);

    /// <summary>
    /// Does not check the rectangle and does not make the new viewport active. It is appended with
    /// no camera (Scale 0, ViewCenter null).
    /// </summary>
    public static PaperViewportStub Add(ProjectDocument doc, Vec2 cornerA, Vec2 cornerB)
    {
        var (min, max) = NormalizeRect(cornerA, cornerB);
        var stub = new PaperViewportStub(Guid.NewGuid(), min, max);
        doc.PaperViewports.Add(stub);
        return stub;
    }

    /// <summary>
    /// An active id that no longer matches any viewport falls back to the last one in the list. The
    /// result is null only when the list is empty.
    /// </summary>
    public static PaperViewportStub? FindActiveOrLast(ProjectDocument doc)
    {
        if (doc.ActivePaperViewportId is { } activeId)
        {
            var active = Find(doc, activeId);
            if (active is not null)
                return active;
        }

        return doc.PaperViewports.Count > 0 ? doc.PaperViewports[^1] : null;
    }

    /// <summary>
    /// Returns false and leaves the document untouched when the id is not in the list. A scale of 0
    /// or less does not overwrite doc.ActiveViewportScale.
    /// </summary>
    public static bool Replace(ProjectDocument doc, PaperViewportStub updated)
    {
        var index = doc.PaperViewports.FindIndex(v => v.Id == updated.Id);
        if (index < 0)
            return false;
        doc.PaperViewports[index] = updated;
        if (doc.ActivePaperViewportId == updated.Id && updated.Scale > 0)
            doc.ActiveViewportScale = updated.Scale;
        return true;
    }

    /// <summary>
    /// Rejects an unknown id or a scale of 0 or less. The center is chosen in this order: the
    /// existing ViewCenter, then the fit center of modelPoints, then the center of the rectangle.
    /// So a viewport with no center and an empty point list is centred on its own rectangle.
    /// </summary>
    public static bool SetScale(ProjectDocument doc, Guid id, double scale, IEnumerable<Vec2>? modelPoints = null)
    {
        var stub = Find(doc, id);
        if (stub is null || scale <= 0)
            return false;
        Vec2? center = stub.ViewCenter;
        if (center is null && modelPoints is not null)
        {
            // Materialised once so the points can be counted and then passed on without
            // enumerating the sequence twice.
            var pts = modelPoints.ToList();
            if (pts.Count > 0)
                center = PaperViewportCamera.Fit(stub, pts).Center;
        }

        var updated = stub with { Scale = scale, ViewCenter = center ?? PaperViewportCamera.ViewportCenter(stub) };
        return Replace(doc, updated);
    }

    public static bool SetLock(ProjectDocument doc, Guid id, bool locked)
    {
        var stub = Find(doc, id);
        return stub is not null && Replace(doc, stub with { Locked = locked });
    }

    /// <summary>
    /// Unlike zoom and pan, this uses FindActiveOrLast, so it works when no viewport is active. A
    /// locked viewport returns false with no message.
    /// </summary>
    public static bool FitActive(ProjectDocument doc, IEnumerable<Vec2> modelPoints)
    {
        var stub = FindActiveOrLast(doc);
        if (stub is null)
            return false;
        if (stub.Locked)
            return false;
        // The stub is passed with its scale and center cleared, so the old camera is not handed to
        // WithResolvedCamera.
        var fitted = PaperViewportCamera.WithResolvedCamera(stub with { Scale = 0, ViewCenter = null }, modelPoints);
        return Replace(doc, fitted);
    }

    public static bool TryZoomActive(
        ProjectDocument doc,
        Vec2 paperFocus,
        double factor,
        IEnumerable<Vec2> modelPoints,
        out string message)
    {
        message = "";
        var stub = RequireActive(doc, out message);
        if (stub is null)
            return false;
        if (stub.Locked)
        {
            message = "MVIEW: viewport locked — unlock before zoom/pan.";
            return false;
        }

        // ZoomAt works on the resolved stub rather than the raw one, which may still have Scale 0
        // and no ViewCenter.
        var resolved = PaperViewportCamera.WithResolvedCamera(stub, modelPoints);
        return Replace(doc, PaperViewportCamera.ZoomAt(resolved, paperFocus, factor));
    }

    public static bool TryPanActive(
        ProjectDocument doc,
        Vec2 paperDelta,
        IEnumerable<Vec2> modelPoints,
        out string message)
    {
        message = "";
        var stub = RequireActive(doc, out message);
        if (stub is null)
            return false;
        if (stub.Locked)
        {
            message = "MVIEW: viewport locked — unlock before zoom/pan.";
            return false;
        }

        var resolved = PaperViewportCamera.WithResolvedCamera(stub, modelPoints);
        return Replace(doc, PaperViewportCamera.Pan(resolved, paperDelta));
    }

    public static PaperViewportStub Clone(PaperViewportStub viewport) => viewport.Copy();

    public static PaperViewportStub? Find(ProjectDocument doc, Guid id)
        => doc.PaperViewports.FirstOrDefault(v => v.Id == id);

    /// <summary>
    /// An unset active id and one that matches no viewport give the same message.
    /// </summary>
    private static PaperViewportStub? RequireActive(ProjectDocument doc, out string message)
    {
        message = "";
        if (!doc.ActivePaperViewportId.HasValue)
        {
            message = "MVIEW: no active viewport (MSPACE first).";
            return null;
        }

        var stub = Find(doc, doc.ActivePaperViewportId.Value);
        if (stub is null)
        {
            message = "MVIEW: no active viewport (MSPACE first).";
            return null;
        }

        return stub;
    }

    /// <summary>
    /// Uses at most three decimals, drops trailing zeros and always uses "." as the separator. For
    /// example, 3 gives "3", 12.5 gives "12.5" and 1.23456 gives "1.235".
    /// </summary>
    public static string FormatCoord(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The index is printed as given. EchoList passes 1-based numbers.
    /// </summary>
    public static string FormatViewport(PaperViewportStub viewport, int index)
    {
        var scale = PaperViewportCamera.FormatScale(viewport.Scale);
        var lockNote = viewport.Locked ? " locked" : "";
        return $"  {index}: ({FormatCoord(viewport.Min.X)},{FormatCoord(viewport.Min.Y)})–({FormatCoord(viewport.Max.X)},{FormatCoord(viewport.Max.Y)})  {scale}{lockNote}";
    }

    public static string FormatAddedMessage(PaperViewportStub viewport, int count) =>
        $"MVIEW: added viewport ({FormatCoord(viewport.Min.X)},{FormatCoord(viewport.Min.Y)})–({FormatCoord(viewport.Max.X)},{FormatCoord(viewport.Max.Y)}); {count} viewport(s) total.";

    /// <summary>
    /// An empty list gives a single message. Otherwise a count line is followed by one line per
    /// viewport, numbered from 1.
    /// </summary>
    public static void EchoList(CommandContext ctx)
    {
        var viewports = ctx.Document.PaperViewports;
        if (viewports.Count == 0)
        {
            ctx.Msg("MVIEW: no paper-space viewports.");
            return;
        }

        ctx.Msg($"MVIEW: {viewports.Count} viewport(s).");
        for (var i = 0; i < viewports.Count; i++)
            ctx.Msg(FormatViewport(viewports[i], i + 1));
    }
}
