using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>
/// In-place text panel frame: the geometry and format of a text being created or
/// edited inside the drawing view (top-left corner, frame size, text height,
/// rotation, justification, line spacing, initial content, multiline flag,
/// column count and text style name).
/// </summary>
public sealed record InPlaceTextFrame(
    Vec2 TopLeft,
    double WidthMm,
    double HeightMm,
    double TextHeightMm,
    double RotationDeg,
    TextJustify Justify,
    double LineSpacingFactor,
    string InitialContent,
    bool Multiline,
    int ColumnCount = 1,
    string StyleName = "");

/// <summary>
/// Contract for an edit context that exposes an in-place edit frame and accepts
/// format tweaks coming from the in-place text panel.
/// </summary>
public interface IInPlaceTextEdit
{
    /// <summary>
    /// The CURRENT geometry / format frame to mirror onto the preview panel.
    /// </summary>
    InPlaceTextFrame InPlaceEdit { get; }

    /// <summary>
    /// Apply a format tweak (text height / justify / spacing) that came from the
    /// preview panel. Returns false when this edit context does not support it.
    /// </summary>
    bool TrySetInPlaceFormat(double? textHeightMm, TextJustify? justify, double? lineSpacingFactor);

    /// <summary>
    /// Apply a column-count / gutter / column-height change from the preview
    /// panel. Returns false when this edit context does not support it.
    /// </summary>
    bool TrySetInPlaceColumns(int? count, double? gutterMm, double? columnHeightMm);

    /// <summary>
    /// Apply a text-style change from the text-style combo row. Additive default:
    /// existing implementers continue to return false.
    /// </summary>
    bool TrySetInPlaceStyle(string styleName) => false;

    /// <summary>
    /// Apply a frame/column width change. Additive default: existing implementers
    /// that do not opt in continue to return false.
    /// </summary>
    bool TrySetInPlaceWidth(double widthMm) => false;
}
