namespace GalbeLix.IO.Ifc;

/// <summary>Schema IFC ghi vào <c>FILE_SCHEMA</c>; mặc định IFC4.</summary>
public enum IfcSchema
{
    Ifc4,
    Ifc2X3,
}
