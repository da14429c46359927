/*
 * Immutable value describing one image placement, passed to IPlotSink.Anh.
 */
using GalbeLix.Core.Geometry;

namespace GalbeLix.IO.Pdf;

public readonly record struct PlotAnh(string DuongDan, Vec2 TopLeft, double Rong, double Cao,
    double U0, double V0, double U1, double V1, double DoDuc, int DoSang, int TuongPhan);
