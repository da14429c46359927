namespace GalbeLix.Core.Commands;

/// <summary>Tập biên để dò vùng tô: mọi thứ trong khung nhìn hiện hành, hay tập đã chọn sẵn.</summary>
public enum HatchBoundarySetChoice
{
    CurrentViewport,
    ExistingSet,
}
