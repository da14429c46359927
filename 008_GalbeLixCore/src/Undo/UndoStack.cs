/*
 * Keeps the undo and redo history of one document as two stacks of IUndoable entries. Push records
 * an entry, or adds it to the pending group while BeginGroup/EndGroup are nested. Undo and Redo
 * move an entry between the stacks and replay it through PhatLai, which sets a per-thread slot so
 * code running during the replay can read ODangPhatLai. BatDauPhien sets a floor, SanPhien, that
 * CanUndo will not go below; KetThucPhien or LayCacBuocCuaPhien closes it. GroupUndo replays its
 * steps the same way, each step in its own slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace GalbeLix.Core.Undo;

/// <summary>Undo/redo stack of one document: groups, marks and a command-session floor.</summary>
public sealed class UndoStack
{
    readonly Stack<IUndoable> _undo = new();
    readonly Stack<IUndoable> _redo = new();
    readonly List<IUndoable> _group = new();
    /// <summary>
    /// Weak keys give an entry the same OMoiNoiPhatLai on every replay, without this table keeping
    /// the entry alive.
    /// </summary>
    readonly ConditionalWeakTable<IUndoable, OMoiNoiPhatLai> _oTheoMuc = new();
    int _groupDepth;

    /// <summary>
    /// Each thread has its own current slot, null when nothing is being replayed on that thread.
    /// </summary>
    [ThreadStatic]
    static OMoiNoiPhatLai? _oPhatLai;

    public event Action? Changed;

    /// <summary>Undo floor of the open command session; null when no session is open.</summary>
    public int? SanPhien { get; private set; }

    public MucHoanTac Muc { get; private set; }

    public bool GopThuPhongVaRe { get; set; } = true;
    public bool GopHopThoaiLop { get; set; } = true;
    public bool TuGomTheoMuc { get; set; } = true;

    /// <summary>
    /// With no session the floor is 0; with SanPhien = 3 and 5 entries, only two undos are allowed.
    /// </summary>
    public bool CanUndo => _undo.Count > SanPhien.GetValueOrDefault();
    public bool CanRedo => _redo.Count > 0;
    public int Depth => _undo.Count;
    public int RedoDepth => _redo.Count;
    public int PendingGroupCount => _group.Count;
    public bool IsGrouping => _groupDepth > 0;

    /// <summary>Slot of the entry currently being replayed (undo/redo) on this thread.</summary>
    public static OMoiNoiPhatLai? ODangPhatLai => _oPhatLai;
    public static bool DangPhatLai => _oPhatLai != null;

    /// <summary>Opens a command session: undo cannot go below the current depth.</summary>
    public int BatDauPhien()
    {
        // The returned depth equals the new floor.
        SanPhien = _undo.Count;
        _redo.Clear();
        Changed?.Invoke();
        return _undo.Count;
    }

    /// <summary>Closes the session, dropping the entries pushed during it.</summary>
    public void KetThucPhien()
    {
        // Pop discards entries above the floor without calling their Undo; with floor 2 and depth
        // 5, three entries are dropped.
        if (SanPhien is int san)
        {
            while (_undo.Count > san) _undo.Pop();
        }
        _redo.Clear();
        SanPhien = null;
        Changed?.Invoke();
    }

    /// <summary>Closes the session and returns its entries, oldest first.</summary>
    public List<IUndoable> LayCacBuocCuaPhien()
    {
        var buoc = new List<IUndoable>();
        if (SanPhien is int san)
        {
            while (_undo.Count > san) buoc.Add(_undo.Pop());
        }
        // Pop yields newest first, so reversing gives oldest first.
        buoc.Reverse();
        _redo.Clear();
        SanPhien = null;
        Changed?.Invoke();
        return buoc;
    }

    public void DatMuc(MucHoanTac muc)
    {
        Muc = muc;
        if (muc == MucHoanTac.Khong)
        {
            _undo.Clear();
            _redo.Clear();
            _group.Clear();
            _groupDepth = 0;
            // The stack is now empty, so an open session keeps floor 0 rather than a depth that no
            // longer exists.
            if (SanPhien.HasValue) SanPhien = 0;
            Changed?.Invoke();
            return;
        }
        if (muc == MucHoanTac.Mot) GiuLaiMotBanGhi();
    }

    void GiuLaiMotBanGhi()
    {
        if (_undo.Count <= 1) return;
        var top = _undo.Peek();
        _undo.Clear();
        _undo.Push(top);
        // Caps the floor at the new depth of 1; a floor of 4 becomes 1, so the kept entry cannot
        // be undone inside the session.
        if (SanPhien is int san) SanPhien = Math.Min(san, 1);
        Changed?.Invoke();
    }

    public void BeginGroup()
    {
        // Only the outermost BeginGroup clears the pending list and redo; nested calls just raise
        // the depth.
        if (_groupDepth++ > 0) return;
        _group.Clear();
        _redo.Clear();
    }

    public void EndGroup(string name)
    {
        // An unmatched EndGroup is ignored, an inner one only lowers the depth, and an empty group
        // pushes nothing.
        if (_groupDepth == 0) return;
        if (--_groupDepth > 0) return;
        if (_group.Count == 0) return;
        var items = _group.ToList();
        _group.Clear();
        // The depth is 0 here, so Push puts the group on the undo stack instead of back into
        // _group.
        Push(new GroupUndo(name, items));
    }

    /// <summary>Undoes the last step of the open group; false when nothing is grouped.</summary>
    public bool HoanTacBuocTrongNhom()
    {
        // Undoes the step directly; it goes to neither stack, so it cannot be redone.
        if (_groupDepth == 0 || _group.Count == 0) return false;
        var last = _group[_group.Count - 1];
        _group.RemoveAt(_group.Count - 1);
        last.Undo();
        Changed?.Invoke();
        return true;
    }

    public void DatDauMoc() => Push(new DauMoc());

    /// <summary>Undoes back to (and including) the latest mark; -1 when there is no mark.</summary>
    public int LuiVeDauMoc()
    {
        // With stack A, mark, B, C (C on top), C and B are undone, then the mark, and 2 is
        // returned; the floor can stop the loop before the mark.
        if (!_undo.Any(x => x is DauMoc)) return -1;
        int count = 0;
        while (CanUndo)
        {
            bool laDauMoc = _undo.Peek() is DauMoc;
            Undo();
            if (laDauMoc) break;
            count++;
        }
        return count;
    }

    public void Push(IUndoable action)
    {
        if (Muc == MucHoanTac.Khong) return;
        if (_groupDepth > 0)
        {
            _group.Add(action);
            return;
        }
        // In this mode the stack is emptied first, so only the newest entry remains.
        if (Muc == MucHoanTac.Mot) { _undo.Clear(); if (SanPhien.HasValue) SanPhien = 0; }
        _undo.Push(action);
        _redo.Clear();
        Changed?.Invoke();
    }

    void PhatLai(IUndoable muc, Action nhanh) => PhatLaiTrongO(_oTheoMuc.GetOrCreateValue(muc), nhanh);

    public static void PhatLaiTrongO(OMoiNoiPhatLai o, Action nhanh)
    {
        // The previous slot is restored in finally, so a nested replay such as a GroupUndo step
        // hands back the outer slot even if the action throws.
        var truoc = _oPhatLai;
        _oPhatLai = o;
        try
        {
            nhanh();
        }
        finally
        {
            _oPhatLai = truoc;
        }
    }

    /// <summary>Removes one entry from the open group or the undo stack.</summary>
    public bool BoBanGhi(IUndoable muc)
    {
        if (_groupDepth > 0) return _group.Remove(muc);
        if (!_undo.Contains(muc)) return false;
        // Stack enumeration runs top first; reversing lets the pushes rebuild the original order
        // without the removed entry.
        var conLai = _undo.Where(x => !ReferenceEquals(x, muc)).Reverse().ToList();
        _undo.Clear();
        foreach (var item in conLai) _undo.Push(item);
        Changed?.Invoke();
        return true;
    }

    public void Undo()
    {
        if (!CanUndo) return;
        var action = _undo.Pop();
        PhatLai(action, action.Undo);
        _redo.Push(action);
        Changed?.Invoke();
    }

    public void Redo()
    {
        if (!CanRedo) return;
        var action = _redo.Pop();
        PhatLai(action, action.Redo);
        _undo.Push(action);
        Changed?.Invoke();
    }

    public void Clear()
    {
        if (SanPhien.HasValue) SanPhien = 0;
        _undo.Clear();
        _redo.Clear();
        _group.Clear();
        _groupDepth = 0;
        Changed?.Invoke();
    }

    /// <summary>
    /// Mark entry with no-op replay, found by LuiVeDauMoc.
    /// </summary>
    sealed class DauMoc : IUndoable
    {
        public string Name => "MARK";
        public void Undo() { }
        public void Redo() { }
    }

    /// <summary>Per-entry slot kept across replays of the same undo entry.</summary>
    public sealed class OMoiNoiPhatLai
    {
        public ReferenceDetach? BanGhi { get; set; }
    }
}

public sealed class GroupUndo : IUndoable
{
    readonly IReadOnlyList<IUndoable> _items;
    /// <summary>
    /// Each step gets its own slot, which replaces the group's slot while that step runs.
    /// </summary>
    readonly ConditionalWeakTable<IUndoable, UndoStack.OMoiNoiPhatLai> _oTheoBuoc = new();

    public GroupUndo(string name, IReadOnlyList<IUndoable> items)
    {
        _items = items;
        Name = name;
    }

    public string Name { get; }
    public IReadOnlyList<IUndoable> Items => _items;

    void PhatLai(IUndoable buoc, Action nhanh) => UndoStack.PhatLaiTrongO(_oTheoBuoc.GetOrCreateValue(buoc), nhanh);

    public void Undo()
    {
        // Steps are undone newest first and redone oldest first.
        for (int i = _items.Count - 1; i >= 0; i--)
            PhatLai(_items[i], _items[i].Undo);
    }

    public void Redo()
    {
        foreach (var item in _items)
            PhatLai(item, item.Redo);
    }
}

public sealed class LambdaUndo : IUndoable
{
    readonly Action _undo;
    readonly Action _redo;

    public LambdaUndo(string name, Action undo, Action redo)
    {
        _undo = undo;
        _redo = redo;
        Name = name;
    }

    public string Name { get; }
    public void Undo() => _undo();
    public void Redo() => _redo();
}
