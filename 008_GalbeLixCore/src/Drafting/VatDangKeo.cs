using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Drafting;

/// <summary>Cặp đối tượng khi kéo: bản đang kéo và bản trước khi kéo.</summary>
public readonly record struct VatDangKeo(Entity DangKeo, Entity TruocKhiKeo);
