/*
 * Lists pipe materials, with Other covering any material not named here.
 */
namespace GalbeLix.Aec.Entities;

/// <summary>Vật liệu ống.</summary>
public enum PipeMaterial
{
    Ppr,
    Upvc,
    Hdpe,
    CastIron,
    GalvanisedSteel,
    Other,
}
