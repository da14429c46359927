namespace GalbeLix.Aec.Entities;

/// <summary>Loại phụ kiện ống gió.</summary>
public enum DuctFittingKind
{
    Elbow,
    Tee,
    Reducer,
}
