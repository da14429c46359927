namespace GalbeLix.Core.Drafting;

/// <summary>Biểu diễn hiển thị đang dùng (Display Manager): mặt bằng, mô hình, trần phản chiếu, mặt đứng.</summary>
public enum DisplayRep
{
    Plan,
    Model,
    Reflected,
    Elevation,

    Model3D = Model,
    ReflectedCeiling = Reflected,
    ModelReflected = Reflected,
}
