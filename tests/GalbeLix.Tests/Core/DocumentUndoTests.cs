/*
 * Pushes two undo steps in order: a polyline stretch, then the hatch regeneration that
 * HatchAssociation.Take builds for the changed boundary id. The first Undo restores the hatch and
 * the second restores the polyline. Redo applies the steps in the opposite order. Further tests
 * check a MucHoanTac.Mot session and an empty regen.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Tests.Core;

/// <summary>Undo and redo of a change to the document: an associative hatch follows its edited boundary.</summary>
public class DocumentUndoTests
{
    [Fact]
    public void Associative_hatch_regen_undoes_and_redoes_with_the_boundary_edit()
    {
        var doc = ProjectDocument.CreateDefault();
        var square = new List<Vec2> { new(0, 0), new(10, 0), new(10, 10), new(0, 10) };
        var boundary = new CadPolyline { Vertices = new(square), IsClosed = true };
        var hatch = new CadHatch { Boundary = new(square), BoundaryEntityIds = [boundary.Id] };
        doc.AddEntity(boundary);
        doc.AddEntity(hatch);
        var undo = new UndoStack();

        // The boundary is stretched; the hatch regeneration is the undo step the edit pushes.
        var before = boundary.Vertices.ToList();
        var after = new List<Vec2> { new(0, 0), new(20, 0), new(20, 10), new(0, 10) };
        // The boundary is edited before Take runs, so the regen sees the stretched vertices and
        // writes them into the hatch when pushed.
        boundary.Vertices = after.ToList();
        undo.Push(new LambdaUndo("STRETCH", () => boundary.Vertices = before.ToList(), () => boundary.Vertices = after.ToList()));
        // The hatch lists boundary.Id in BoundaryEntityIds; that id in the changed set is what
        // links the hatch to this edit.
        var regen = HatchAssociation.Take(doc, new HashSet<Guid> { boundary.Id });
        Assert.False(regen.IsEmpty);
        // Pushed after the stretch, so it sits on top and is undone first.
        undo.Push(regen);
        Assert.Equal(after, hatch.Boundary);

        undo.Undo();
        Assert.Equal(square, hatch.Boundary);
        undo.Undo();
        Assert.Equal(square, boundary.Vertices);

        undo.Redo();
        undo.Redo();
        Assert.Equal(after, boundary.Vertices);
        Assert.Equal(after, hatch.Boundary);
        Assert.False(undo.CanRedo);
    }

    [Fact]
    public void Level_one_session_keeps_its_own_step_undoable_and_drops_it_at_close()
    {
        var undo = new UndoStack();
        undo.DatMuc(MucHoanTac.Mot);
        undo.Push(new LambdaUndo("A", () => { }, () => { }));
        undo.BatDauPhien();
        undo.Push(new LambdaUndo("B", () => { }, () => { }));
        Assert.True(undo.CanUndo);
        // B was undoable inside the session, but after KetThucPhien the Depth is 0, so neither A
        // nor B remains at this level.
        undo.KetThucPhien();
        Assert.Equal(0, undo.Depth);
    }

    [Fact]
    public void Unchanged_boundary_gives_an_empty_regen()
    {
        var doc = ProjectDocument.CreateDefault();
        var square = new List<Vec2> { new(0, 0), new(10, 0), new(10, 10), new(0, 10) };
        var boundary = new CadPolyline { Vertices = new(square), IsClosed = true };
        doc.AddEntity(boundary);
        doc.AddEntity(new CadHatch { Boundary = new(square), BoundaryEntityIds = [boundary.Id] });

        // The hatch boundary already equals the polyline, so the result is empty and there is
        // nothing to push.
        Assert.True(HatchAssociation.Take(doc, new HashSet<Guid> { boundary.Id }).IsEmpty);
    }
}
