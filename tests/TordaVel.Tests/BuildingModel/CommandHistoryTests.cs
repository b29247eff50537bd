/*
 * Drives the undo/redo history with wall, element and rename commands built on the shared fixture.
 * The tests expect undo to restore moved and deleted walls, redo to re-apply them in order, a new
 * command to clear the redo branch, a failed command to stay out of the history, and a command
 * that throws to roll back its partial change.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using static TordaVel.Tests.BuildingModel.ModelFixture;

namespace TordaVel.Tests.BuildingModel;

public sealed class CommandHistoryTests
{
    [Fact]
    public void UndoAndRedoRestoreTheModelThroughTheHistory()
    {
        var document = new BuildingModelDocument();
        var history = new CommandHistory();
        // Room yields the 6 m by 4 m room; walls[1] runs from (6,0) to (6,4), so shifting it by
        // (1,0) drags the joined ends of walls[0] and walls[2] with it.
        var walls = Room(document);
        var editing = new WallEditingService(document);

        history.Execute(new MoveWallCommand(editing, document, walls[1].Id, new Vector2D(1, 0), User));
        history.Execute(new DeleteElementCommand(document, walls[3].Id, User));
        // Undo runs in reverse order, so the delete is reverted first and then the move.
        history.Undo();
        history.Undo();

        Assert.Equal(4, document.Elements.Count);
        Assert.Equal(new Point2D(6, 0), walls[0].Geometry.CenterLine.End);
        // Both undone commands stay on the redo stack until a new command is executed.
        Assert.Equal(2, history.RedoCount);

        // Redo re-applies the most recently undone command, which is the move, so the wall ends
        // shift to x = 7 while the deleted wall stays restored.
        history.Redo();
        Assert.Equal(new Point2D(7, 0), walls[0].Geometry.CenterLine.End);
        Assert.Equal(new Point2D(7, 4), walls[2].Geometry.CenterLine.Start);
        // Undo and redo must put back the same wall instance rather than a rebuilt copy.
        Assert.Same(document.Get(walls[1].Id), walls[1]);
    }

    [Fact]
    public void ANewCommandDropsTheRedoBranchAndAFailedCommandIsNotRecorded()
    {
        var document = new BuildingModelDocument();
        var history = new CommandHistory();
        var wall = Wall(new Point2D(0, 0), new Point2D(4, 0));
        history.Execute(new AddElementCommand(document, wall, null, User));
        history.Execute(new RenameElementCommand(document, wall.Id, "North wall", User));
        history.Undo();

        // Executing a command after an undo discards the pending redo of the "North wall" rename.
        history.Execute(new RenameElementCommand(document, wall.Id, "South wall", User));
        // Renaming an unknown id throws KeyNotFoundException, and the history must not record the
        // failed command.
        Assert.Throws<KeyNotFoundException>(() => history.Execute(new RenameElementCommand(document, Guid.NewGuid(), "Missing", User)));

        Assert.False(history.CanRedo);
        // Two entries remain: the add and the "South wall" rename.
        Assert.Equal(2, history.UndoCount);
        Assert.Equal("South wall", wall.Name);
        Assert.Throws<InvalidOperationException>(() => history.Redo());
    }

    [Fact]
    public void AFailingCommandRollsBackWhatItAlreadyChanged()
    {
        var document = new BuildingModelDocument();
        var wall = Wall(new Point2D(0, 0), new Point2D(4, 0));
        document.Add(wall);
        // The delegate changes the document and then throws, so the test can check that the change
        // is undone.
        var command = new DelegateModelCommand(document, "Rename then fail", model =>
        {
            model.Get(wall.Id).Rename("Changed", User);
            throw new InvalidOperationException("boom");
        });

        Assert.Throws<InvalidOperationException>(command.Execute);

        // "Wall" is the fixture's original name, which proves the rename was rolled back.
        Assert.Equal("Wall", wall.Name);
        Assert.False(command.HasExecuted);
        // A command that never completed cannot be undone.
        Assert.Throws<InvalidOperationException>(command.Undo);
    }
}
