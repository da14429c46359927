namespace GalbeLix.Core.Drafting;

/// <summary>Lớp của đối tượng OFFSET tạo ra: lớp của đối tượng nguồn hoặc lớp hiện hành.</summary>
public enum OffsetLayerMode
{
    Source,
    Current,
}
