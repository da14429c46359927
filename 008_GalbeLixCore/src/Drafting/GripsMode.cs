namespace GalbeLix.Core.Drafting;

/// <summary>GRIPS: 0 Off, 1 On, 2 On trừ tham chiếu khối; HoverOnly chỉ vẽ, không bấm được.</summary>
public enum GripsMode
{
    Off = 0,
    On = 1,
    OnExceptBlocks = 2,
    HoverOnly = 3,

    Hide = Off,
    Always = On,
    Block1 = On,
    Block2 = OnExceptBlocks,
}
