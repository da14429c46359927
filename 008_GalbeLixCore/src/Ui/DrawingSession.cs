using System;
using GalbeLix.Core.Document;
using GalbeLix.Core.Undo;
using GalbeLix.Core.View;

namespace GalbeLix.Core.Ui;

/// <summary>One document tab (or the start tab): drawing state + undo stacks (tabbed multi-document).</summary>
public sealed class DrawingSession
{
    public Guid Id { get; } = Guid.NewGuid();
    public bool IsStartTab { get; init; }
    public ProjectDocument? Document { get; set; }
    public Camera2D Camera { get; } = new();
    public UndoStack Undo { get; } = new();
    public bool IsDirty { get; set; }
    /// <summary>
    /// The start tab is always titled "Start". A document with a null or blank name shows
    /// "Drawing".
    /// </summary>
    public string TabTitle => IsStartTab ? "Start" : (!string.IsNullOrWhiteSpace(Document?.Name) ? Document!.Name : "Drawing");

    // per-document view state, stored per tab so switching tabs can restore
    // each tab's own annotation scale, tile mode and current layout name.
    public double AnnotationScale { get; set; } = 1.0;
    public int TileMode { get; set; } = 1; // 1=Model, 0=Paper
    /// <summary>
    /// "Model" pairs with the TileMode default of 1.
    /// </summary>
    public string CtabPath { get; set; } = "Model";
}
