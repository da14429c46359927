namespace GalbeLix.Aec.Entities;

/// <summary>Mốc đo cao độ của cấu kiện: cốt nền hay mặt dưới (sofit).</summary>
public enum GocCaoDo
{
    CotNen,
    Sofit,
}
