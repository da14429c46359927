namespace GalbeLix.Core.Entities;

/// <summary>Loại hành động khối động; Mirror và Polar là tên khác của Flip và PolarStretch.</summary>
public enum BlockActionKind
{
    Stretch,
    Move,
    Scale,
    Rotate,
    Flip,
    Array,
    PolarStretch,

    Mirror = Flip,
    Polar = PolarStretch,
}
