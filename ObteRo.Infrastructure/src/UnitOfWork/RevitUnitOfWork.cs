/*
 * Wraps one Revit document's Transaction and TransactionGroup behind IUnitOfWork, keeping at most
 * one open of each. Begin must be followed by Commit or Rollback before the next Begin. A group
 * may span several Begin/Commit pairs, and Dispose rolls back whatever is still open.
 */
using ObteRo.Application.UnitOfWork;
using Autodesk.Revit.DB;

namespace ObteRo.Infrastructure.UnitOfWork;

/// <summary>
/// Revit Unit of Work実装
/// </summary>
public class RevitUnitOfWork : IUnitOfWork
{
    private readonly Document _document;
    /// <summary>
    /// Null when no transaction is open; Begin sets it, and Commit or Rollback disposes and clears
    /// it.
    /// </summary>
    private Transaction? _transaction;
    private TransactionGroup? _transactionGroup;
    private bool _disposed;

    public RevitUnitOfWork(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        
        _document = document;
    }

    public void Begin(string name)
    {
        if (_transaction != null)
        {
            throw new InvalidOperationException("既にトランザクションが開始されています。");
        }

        _transaction = new Transaction(_document, name);
        _transaction.Start();
    }

    public void Commit()
    {
        if (_transaction == null)
        {
            throw new InvalidOperationException("トランザクションが開始されていません。");
        }

        _transaction.Commit();
        _transaction.Dispose();
        _transaction = null;
    }

    public void Rollback()
    {
        if (_transaction == null)
        {
            // Rollback with nothing open is a no-op rather than an error, unlike Commit.
            return;
        }

        // Checking the status lets Rollback still dispose and clear a transaction that is no
        // longer in the Started state.
        if (_transaction.GetStatus() == TransactionStatus.Started)
        {
            _transaction.RollBack();
        }

        _transaction.Dispose();
        _transaction = null;
    }

    public void BeginGroup(string name)
    {
        if (_transactionGroup != null)
        {
            throw new InvalidOperationException("既にトランザクショングループが開始されています。");
        }

        _transactionGroup = new TransactionGroup(_document, name);
        _transactionGroup.Start();
    }

    public void CommitGroup()
    {
        if (_transactionGroup == null)
        {
            throw new InvalidOperationException("トランザクショングループが開始されていません。");
        }

        // Assimilate merges the group's committed transactions into a single undo entry in Revit.
        _transactionGroup.Assimilate();
        _transactionGroup.Dispose();
        _transactionGroup = null;
    }

    public void RollbackGroup()
    {
        if (_transactionGroup == null)
        {
            return;
        }

        if (_transactionGroup.GetStatus() == TransactionStatus.Started)
        {
            _transactionGroup.RollBack();
        }

        _transactionGroup.Dispose();
        _transactionGroup = null;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
        {
            return;
        }

        if (disposing)
        {
            // The transaction is rolled back before the group, so an inner transaction is closed
            // before the group around it.
            if (_transaction != null)
            {
                Rollback();
            }

            if (_transactionGroup != null)
            {
                RollbackGroup();
            }
        }

        // Set even when disposing is false, so a repeated Dispose call returns at once.
        _disposed = true;
    }
}
