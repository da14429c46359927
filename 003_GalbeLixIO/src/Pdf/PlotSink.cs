/*
 * Defines the drawing target that plot output is written to. Callers emit lines, shapes, text and
 * gradients, each with its own pen, fill or style. Groups and viewports each have a Begin and a
 * matching End method. Image support is opt-in: VeDuocAnh defaults to false and Anh defaults to
 * doing nothing.
 */
using System.Collections.Generic;
using GalbeLix.Core.Geometry;

namespace GalbeLix.IO.Pdf;

public interface IPlotSink
{
    /// <summary>
    /// All three parameters are optional, so a group can be opened with no id, offset or default
    /// pen.
    /// </summary>
    void BeginGroup(string? id = null, Vec2? translate = null, PlotPen? defaultPen = null);
    void EndGroup();
    void BeginViewport(Vec2 clipMin, double clipWidth, double clipHeight, Vec2 pageCenter, double scale, Vec2 modelCenter);
    void EndViewport();
    /// <summary>
    /// Only Line and Rect let the caller choose the coordinate number format, and both default to
    /// three decimals.
    /// </summary>
    void Line(Vec2 a, Vec2 b, PlotPen pen, PlotNumberFormat coords = PlotNumberFormat.ThreeDecimals);
    void Polyline(IReadOnlyList<Vec2> points, PlotPen pen);
    void Polygon(IReadOnlyList<Vec2> points, PlotPen pen, PlotFill fill);
    void Ellipse(IReadOnlyList<Vec2> outline, PlotPen pen, PlotFill fill);
    /// <summary>
    /// Circle is the only shape whose pen may be null.
    /// </summary>
    void Circle(Vec2 center, double radius, PlotPen? pen, PlotFill fill);
    void Arc(Vec2 start, Vec2 end, double radius, bool largeArc, bool sweepClockwise, PlotPen pen);
    void Rect(Vec2 topLeft, double width, double height, PlotPen pen, PlotFill fill, PlotNumberFormat coords = PlotNumberFormat.ThreeDecimals);
    void Text(Vec2 at, string content, PlotTextStyle style);
    void Gradient(IReadOnlyList<Vec2> points, PlotPen pen, PlotGradient gradient);
    /// <summary>
    /// Implementations that can draw images override this together with Anh.
    /// </summary>
    bool VeDuocAnh => false;
    /// <summary>Mặc định không làm gì.</summary>
    void Anh(PlotAnh anh) { }
}

public readonly record struct PlotGradient(
    PlotColor Start, PlotColor End, bool Radial, double Opacity,
    Vec2? AxisStart = null, Vec2? AxisEnd = null);

/// <summary>
/// Only FontSize is required; for example, WidthFactor defaults to 1.0, rotation to 0 and the
/// anchor to Start.
/// </summary>
public readonly record struct PlotTextStyle(
    double FontSize,
    PlotColor? Fill = null,
    PlotNumberFormat SizeFormat = PlotNumberFormat.Integer,
    PlotNumberFormat PositionFormat = PlotNumberFormat.ThreeDecimals,
    PlotTextAnchor Anchor = PlotTextAnchor.Start,
    double? Opacity = null,
    double WidthFactor = 1.0,
    double RotationDeg = 0,
    double? MirrorAxisX = null,
    double? MirrorAxisY = null,
    double ObliqueDeg = 0,
    string? FontFamily = null,
    bool Bold = false,
    bool Italic = false);
