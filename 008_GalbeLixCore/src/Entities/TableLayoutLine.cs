/*
 * Immutable value record for one line segment from A to B, carrying a color index and a line
 * weight in millimetres.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities
{
    public readonly record struct TableLayoutLine(Vec2 A, Vec2 B, int ColorIndex, double LineWeightMm);
}
