/*
 * Keeps a block's entities, base point and dynamic-block data, and can build a copy whose
 * parameter, action and visibility lists are new rather than shared.
 */
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Geometry;
namespace GalbeLix.Core.Entities;
public sealed class BlockDefinition{
    public string Name{get;set;}="Block";
    public Vec2 BasePoint{get;set;}
    public List<Entity> Entities{get;set;}=new();
    /// <summary>
    /// True once at least one parameter exists; actions or visibility states alone do not make it
    /// true.
    /// </summary>
    public bool LaKhoiDong=>Parameters.Count>0;
    public string TenKhoiGoc{get;set;}
    public List<BlockParameter> Parameters{get;set;}=new();
    public List<BlockAction> Actions{get;set;}=new();
    public List<BlockVisibilityState> VisibilityStates{get;set;}=new();
    public BlockDefinition NhanBanDocLap()
    {
        // Null source lists become empty lists in the copy, and each visibility state gets its own
        // copied VisibleIds list.
        return new BlockDefinition
        {
            Name=Name,
            BasePoint=BasePoint,
            TenKhoiGoc=TenKhoiGoc,
            Entities=Entity.CloneSet(Entities??new(),e=>e.Id),
            Parameters=(Parameters??new()).Select(p=>p.Clone()).ToList(),
            Actions=(Actions??new()).Select(a=>a.Clone()).ToList(),
            VisibilityStates=(VisibilityStates??new()).Select(s=>new BlockVisibilityState{
                Name=s.Name,
                VisibleIds=[.. s.VisibleIds??new()]
            }).ToList()
        };
    }
}
