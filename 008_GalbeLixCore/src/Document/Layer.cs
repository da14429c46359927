/*
 * Holds the layer model and several ways to record and restore layer settings. Layer carries
 * per-layer properties, and assigning ColorIndex clears any true color. LayerState captures on,
 * frozen, locked and color for every layer and reapplies them to a ProjectDocument, matching by id
 * and then by exact name, and reports the entries it cannot place; LayerStateLibrary keeps such
 * states under case-insensitive names. LayerStateSnapshot, stacked by LayerStateHistory on the
 * document's LayerPrevious, restores on, frozen, locked and the current layer. LayerLockSnapshot
 * restores only locking, and LayerVisibilitySnapshot only on and frozen.
 */
using System.Text.Json.Serialization;

namespace GalbeLix.Core.Document
{
    public sealed class Layer
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; } = "0";

        public bool IsOn { get; set; } = true;

        public bool IsFrozen { get; set; }

        public bool IsLocked { get; set; }

        /// <summary>
        /// Setting an index drops TrueColorRgb, so a caller giving a true color must set ColorIndex
        /// first and TrueColorRgb after, or the true color is lost.
        /// </summary>
        public int ColorIndex
        {
            get => _colorIndex;
            set
            {
                _colorIndex = value;
                TrueColorRgb = null;
            }
        }
        /// <summary>
        /// Index 7 is the default here and in LayerStateEntry.
        /// </summary>
        private int _colorIndex = 7;

        public string Linetype { get; set; } = "Continuous";

        public double LineweightMm { get; set; } = 0.0;

        public double TransparencyPercent { get; set; }

        public bool IsPlottable { get; set; } = true;

        public string Description { get; set; } = "";

        public string MaterialName { get; set; } = "Global";

        /// <summary>
        /// Ignored by JSON serialization, so after a round trip only ColorIndex survives.
        /// </summary>
        [JsonIgnore]
        public int? TrueColorRgb { get; set; }

        /// <summary>
        /// Locking plays no part; a layer shows only when it is on and not frozen.
        /// </summary>
        public bool IsVisible => IsOn && !IsFrozen;

    }

    public sealed class LayerState
    {
        public string Name { get; set; } = "Default";

        public List<LayerStateEntry> Layers { get; set; } = new();

        /// <summary>
        /// Values are copied into new entries, so later edits to the layers do not change the saved
        /// state.
        /// </summary>
        public static LayerState Capture(string name, IEnumerable<Layer> layers)
        {
            return new LayerState
            {
                Name = name,
                Layers = layers.Select(l => new LayerStateEntry
                {
                    LayerId = l.Id,
                    LayerName = l.Name,
                    IsOn = l.IsOn,
                    IsFrozen = l.IsFrozen,
                    IsLocked = l.IsLocked,
                    ColorIndex = l.ColorIndex,
                }).ToList(),
            };
        }

        public IReadOnlyList<string> Apply(ProjectDocument doc)
        {
            var missing = new List<string>();
            foreach (var entry in Layers)
            {
                // Id is tried first so a renamed layer still matches; the name fallback uses
                // ordinal, case-sensitive equality, unlike the snapshot classes below.
                var layer = doc.Layers.FirstOrDefault(l => l.Id == entry.LayerId)
                            ?? doc.Layers.FirstOrDefault(l => l.Name == entry.LayerName);
                if (layer == null)
                {
                    // A layer with a blank name is reported by its id instead.
                    missing.Add(string.IsNullOrWhiteSpace(entry.LayerName) ? entry.LayerId.ToString() : entry.LayerName);
                    continue;
                }
                layer.IsOn = entry.IsOn;
                layer.IsFrozen = entry.IsFrozen;
                layer.IsLocked = entry.IsLocked;
                // Goes through the ColorIndex setter, so any true color on the layer is cleared.
                layer.ColorIndex = entry.ColorIndex;
            }
            return missing;
        }
    }

    /// <summary>
    /// One layer's saved flags and color, keyed by id with the name kept for fallback matching.
    /// </summary>
    public sealed class LayerStateEntry
    {
        public Guid LayerId { get; set; }

        public string LayerName { get; set; } = "";

        public bool IsOn { get; set; } = true;

        public bool IsFrozen { get; set; }

        public bool IsLocked { get; set; }

        public int ColorIndex { get; set; } = 7;
    }

    public sealed class LayerStateLibrary
    {
        /// <summary>
        /// Keys compare ignoring case, so saving "Plan" after "plan" replaces the earlier state.
        /// </summary>
        public Dictionary<string, LayerState> States { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        public void Save(string name, ProjectDocument doc) => States[name] = LayerState.Capture(name, doc.Layers);

        public bool Restore(string name, ProjectDocument doc) => Restore(name, doc, out _);

        public bool Restore(string name, ProjectDocument doc, out IReadOnlyList<string> missingLayers)
        {
            // An unknown name changes nothing and reports no missing layers.
            if (!States.TryGetValue(name, out var state)) { missingLayers = Array.Empty<string>(); return false; }
            missingLayers = state.Apply(doc);
            return true;
        }

        public IEnumerable<string> Names() => States.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase);

        public bool Delete(string name) => States.Remove(name);
        public bool Rename(string tenCu, string tenMoi)
        {
            if (!States.TryGetValue(tenCu, out var state)) { return false; }
            // Because keys ignore case, renaming "A" to "a" finds the old entry itself and is
            // refused.
            if (States.ContainsKey(tenMoi))
            {
                return false;
            }
            // The old key is removed before the new one is added, and the state's own Name is
            // updated to match its key.
            States.Remove(tenCu);
            state.Name = tenMoi;
            States[tenMoi] = state;
            return true;
        }
    }

    public sealed class LayerStateHistory
    {
        private readonly Stack<LayerStateSnapshot> _stack = new();

        /// <summary>
        /// The stack lives on the document's LayerPrevious instance, so each document keeps its own
        /// history; these static methods only route to it.
        /// </summary>
        public static void Push(ProjectDocument doc) => doc.LayerPrevious.PushFromDocument(doc);

        public static LayerStateSnapshot? Pop(ProjectDocument doc) => doc.LayerPrevious.PopSnapshot();

        internal void PushFromDocument(ProjectDocument doc) => _stack.Push(LayerStateSnapshot.Capture(doc));

        /// <summary>
        /// Returns null rather than throwing when nothing has been pushed.
        /// </summary>
        internal LayerStateSnapshot? PopSnapshot() => _stack.Count > 0 ? _stack.Pop() : null;

        internal int Count => _stack.Count;
    }

    public sealed class LayerStateSnapshot
    {
        public IReadOnlyList<LayerStateEntry> Entries { get; }

        public Guid? CurrentLayerId { get; }

        private LayerStateSnapshot(List<LayerStateEntry> entries, Guid? currentLayerId)
        {
            Entries = entries;
            CurrentLayerId = currentLayerId;
        }

        public static LayerStateSnapshot Capture(IEnumerable<Layer> layers)
        {
            // With only layers there is no current layer to record, so Apply will leave it alone.
            return new LayerStateSnapshot(CaptureEntries(layers), null);
        }

        public static LayerStateSnapshot Capture(ProjectDocument doc)
        {
            return new LayerStateSnapshot(CaptureEntries(doc.Layers), doc.CurrentLayerId);
        }

        private static List<LayerStateEntry> CaptureEntries(IEnumerable<Layer> layers)
        {
            // ColorIndex is not captured, so entries keep the default 7, and Apply never restores
            // color.
            return layers.Select(l => new LayerStateEntry
            {
                LayerId = l.Id,
                LayerName = l.Name,
                IsOn = l.IsOn,
                IsFrozen = l.IsFrozen,
                IsLocked = l.IsLocked,
            }).ToList();
        }

        public void Apply(ProjectDocument doc)
        {
            foreach (var entry in Entries)
            {
                // Unlike LayerState, the name fallback ignores case and unmatched entries are
                // skipped without being reported.
                var layer = doc.Layers.FirstOrDefault(l => l.Id == entry.LayerId)
                            ?? doc.Layers.FirstOrDefault(l => string.Equals(l.Name, entry.LayerName, StringComparison.OrdinalIgnoreCase));
                if (layer == null)
                {
                    continue;
                }
                layer.IsOn = entry.IsOn;
                layer.IsFrozen = entry.IsFrozen;
                layer.IsLocked = entry.IsLocked;
            }
            // The saved current layer is restored only if a layer with that id still exists;
            // otherwise the current layer is left as it is.
            if (CurrentLayerId is { } current && doc.Layers.Any(l => l.Id == current))
            {
                doc.CurrentLayerId = current;
            }
        }
    }

    public sealed class LayerLockSnapshot
    {
        public IReadOnlyList<LayerLockEntry> Entries { get; }

        private LayerLockSnapshot(List<LayerLockEntry> entries)
        {
            Entries = entries;
        }

        /// <summary>
        /// Capture current lock state (by layer id).
        /// </summary>
        public static LayerLockSnapshot Capture(IEnumerable<Layer> layers)
        {
            return new LayerLockSnapshot(layers.Select(l => new LayerLockEntry
            {
                LayerId = l.Id,
                LayerName = l.Name,
                IsLocked = l.IsLocked,
            }).ToList());
        }

        /// <summary>
        /// Apply snapshot: lookup each entry by id; if missing, lookup by name case-insensitive;
        /// if still missing, skip.
        /// </summary>
        public void Apply(IEnumerable<Layer> layers)
        {
            // ToDictionary throws if two layers share an id; the sequence is enumerated again for
            // the name fallback.
            var list = layers.ToDictionary(l => l.Id);
            foreach (var entry in Entries)
            {
                Layer? layer;
                if (!list.TryGetValue(entry.LayerId, out layer))
                {
                    layer = layers.FirstOrDefault(l => string.Equals(l.Name, entry.LayerName, StringComparison.OrdinalIgnoreCase));
                }
                if (layer != null)
                {
                    layer.IsLocked = entry.IsLocked;
                }
            }
        }

        public void Apply(ProjectDocument doc) => Apply(doc.Layers);
    }

    public sealed class LayerLockEntry
    {
        public Guid LayerId { get; set; }

        public string LayerName { get; set; } = "";

        public bool IsLocked { get; set; }
    }

    public sealed class LayerVisibilitySnapshot
    {
        public IReadOnlyList<LayerVisibilityEntry> Entries { get; }

        private LayerVisibilitySnapshot(List<LayerVisibilityEntry> entries)
        {
            Entries = entries;
        }

        public static LayerVisibilitySnapshot Capture(IEnumerable<Layer> layers)
        {
            return new LayerVisibilitySnapshot(layers.Select(l => new LayerVisibilityEntry
            {
                LayerId = l.Id,
                LayerName = l.Name,
                IsOn = l.IsOn,
                IsFrozen = l.IsFrozen,
            }).ToList());
        }

        public void Apply(IEnumerable<Layer> layers)
        {
            // Same lookup as LayerLockSnapshot.Apply, but restores on and frozen and leaves
            // locking untouched.
            var list = layers.ToDictionary(l => l.Id);
            foreach (var entry in Entries)
            {
                Layer? layer;
                if (!list.TryGetValue(entry.LayerId, out layer))
                {
                    layer = layers.FirstOrDefault(l => string.Equals(l.Name, entry.LayerName, StringComparison.OrdinalIgnoreCase));
                }
                if (layer != null)
                {
                    layer.IsOn = entry.IsOn;
                    layer.IsFrozen = entry.IsFrozen;
                }
            }
        }

        public void Apply(ProjectDocument doc) => Apply(doc.Layers);
    }

    public sealed class LayerVisibilityEntry
    {
        public Guid LayerId { get; set; }

        public string LayerName { get; set; } = "";

        public bool IsOn { get; set; } = true;

        public bool IsFrozen { get; set; }
    }
}
