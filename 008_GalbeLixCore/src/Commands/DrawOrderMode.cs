namespace GalbeLix.Core.Commands;

/// <summary>DRAWORDER: lên trên cùng, xuống dưới cùng, trên / dưới một đối tượng tham chiếu.</summary>
public enum DrawOrderMode
{
    Front,
    Back,
    Above,
    Under,
}
