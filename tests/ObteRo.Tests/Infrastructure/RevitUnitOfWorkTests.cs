/*
 * Checks RevitUnitOfWork over one document. A single transaction keeps or undoes its delete, and a
 * group around a committed transaction decides in the end whether that delete stays.
 */
using Autodesk.Revit.DB;
using ObteRo.Infrastructure.UnitOfWork;
using Xunit;

namespace ObteRo.Tests.Infrastructure;

public class RevitUnitOfWorkTests
{
    [Fact]
    public void CommitKeepsAndRollbackUndoesTheChange()
    {
        var document = new Document();
        var kept = new Level(document, "1FL", 0);
        var undone = new Level(document, "2FL", 10);
        var unitOfWork = new RevitUnitOfWork(document);

        unitOfWork.Begin("delete 1FL");
        document.Delete(kept.Id);
        // A second Begin while a transaction is open throws, so transactions cannot nest in one
        // unit of work.
        Assert.Throws<InvalidOperationException>(() => unitOfWork.Begin("again"));
        unitOfWork.Commit();

        unitOfWork.Begin("delete 2FL");
        document.Delete(undone.Id);
        unitOfWork.Rollback();
        // A second Rollback with nothing open must not throw, or the test fails here.
        unitOfWork.Rollback();

        Assert.False(kept.IsValidObject);
        Assert.True(undone.IsValidObject);
        Assert.False(document.IsModifiable);
        // Unlike Rollback, Commit with no open transaction throws.
        Assert.Throws<InvalidOperationException>(unitOfWork.Commit);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void GroupKeepsOrUndoesItsCommittedTransactions(bool commitGroup)
    {
        var document = new Document();
        var level = new Level(document, "1FL", 0);
        var unitOfWork = new RevitUnitOfWork(document);

        unitOfWork.BeginGroup("stretch");
        unitOfWork.Begin("delete");
        document.Delete(level.Id);
        unitOfWork.Commit();
        if (commitGroup) unitOfWork.CommitGroup();
        else unitOfWork.RollbackGroup();

        // With commitGroup true the level stays deleted; with false the group undoes the delete
        // its inner transaction had committed.
        Assert.Equal(!commitGroup, level.IsValidObject);
        // A new group must open after either ending, so both CommitGroup and RollbackGroup close
        // the group.
        unitOfWork.BeginGroup("next");
    }
}
