namespace GalbeLix.Core.Ui;

/// <summary>Trạng thái vòng đời của một khối script.</summary>
public enum TrangThaiKhoiScript { ChoDuyet, DaChay, DaBo, HetHan }
/// <summary>Thao tác gây ra trên khối đang chờ duyệt.</summary>
public enum ThaoTacKhoiScript { Chay, Bo, CoKhoiMoi }
