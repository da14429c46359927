/*
 * Lists the cable tray kinds: trunking, perforated tray, ladder and wire mesh.
 */
namespace GalbeLix.Aec.Entities;

/// <summary>Loại máng/khay/thang cáp.</summary>
public enum CableTrayKind
{
    Trunking,
    Perforated,
    Ladder,
    WireMesh,
}
