using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.ScriptCad;

/// <summary>Hộp bao song song trục: góc dưới trái <see cref="Min"/>, góc trên phải <see cref="Max"/>.</summary>
public readonly record struct HopBao(Vec2 Min, Vec2 Max);
