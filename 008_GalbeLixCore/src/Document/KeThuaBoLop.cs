/*
 * Copies the layer table, current-layer pointer, missing linetype definitions and linetype scale
 * from one project document into another that has no entities yet. Each source layer becomes a new
 * layer with a fresh id that is on, thawed and unlocked but keeps its appearance settings. Default
 * layers with names not already present are appended.
 */
using GalbeLix.Core.Document;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalbeLix.Core.Document
{
    /// <summary>
    /// 复制图层表（<see cref="Layer"/>）及当前图层指针
    /// </summary>
    public static class KeThuaBoLop
    {
        public static int Chep(ProjectDocument? nguon, ProjectDocument dich)
        {
            // A missing source, the same document, or an empty source layer table leaves the
            // target unchanged and returns 0.
            if (nguon == null || ReferenceEquals(nguon, dich) || nguon.Layers.Count == 0)
            {
                return 0;
            }

            // A target that already holds model or paper entities is also left untouched.
            if (dich.ModelEntities.Any() || dich.PaperEntities.Any())
            {
                return 0;
            }

            var list = new List<Layer>(nguon.Layers.Count);
            var remap = new Dictionary<Guid, Guid>();
            foreach (var s in nguon.Layers)
            {
                var t = new Layer
                {
                    Id = Guid.NewGuid(),
                    Name = s.Name,
                    IsOn = true,
                    IsFrozen = false,
                    IsLocked = false,
                    ColorIndex = s.ColorIndex,
                    TrueColorRgb = s.TrueColorRgb,
                    Linetype = s.Linetype,
                    IsPlottable = s.IsPlottable,
                    LineweightMm = s.LineweightMm,
                    TransparencyPercent = s.TransparencyPercent,
                    Description = s.Description,
                    MaterialName = s.MaterialName
                };
                // The old-to-new id map is used only to carry the current layer across.
                remap[s.Id] = t.Id;
                list.Add(t);
            }

            foreach (var mau in ProjectDocument.CreateDefaultLayers())
            {
                // Names are compared ignoring case, so a source layer that matches a default's
                // name blocks that default and no name appears twice.
                if (!list.Any(x => string.Equals(x.Name, mau.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    list.Add(mau);
                }
            }

            dich.Layers.Clear();
            dich.Layers.AddRange(list);
            // Falls back to the layer named exactly "0", else the first layer; the list cannot be
            // empty here.
            dich.CurrentLayerId = remap.TryGetValue(nguon.CurrentLayerId, out var cur)
                ? cur
                : (list.FirstOrDefault(x => x.Name == "0") ?? list[0]).Id;

            // Defaults are ensured on both sides first, so target definitions win and only names
            // absent from the target are copied.
            nguon.Linetypes.EnsureDefaults();
            dich.Linetypes.EnsureDefaults();
            foreach (var kv in nguon.Linetypes.Types)
            {
                var n = kv.Key;
                var d = kv.Value;
                if (!dich.Linetypes.Types.ContainsKey(n))
                {
                    // Pattern and elements are rebuilt as new lists and objects, so the two
                    // documents share no linetype data.
                    dich.Linetypes.Types[n] = new LinetypeDefinition
                    {
                        Name = d.Name,
                        Description = d.Description,
                        Pattern = new List<double>(d.Pattern),
                        Elements = new List<LinetypeElement>(d.Elements.Select(e => new LinetypeElement
                        {
                            Length = e.Length,
                            Text = e.Text,
                            Style = e.Style,
                            Scale = e.Scale,
                            Rotation = e.Rotation,
                            OffsetX = e.OffsetX,
                            OffsetY = e.OffsetY
                        }))
                    };
                }
            }

            dich.LtScale = nguon.LtScale;
            // The count includes appended defaults: for example, three source layers plus one
            // missing default return 4.
            return list.Count;
        }
    }
}
