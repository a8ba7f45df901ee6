/*
 * Runs a delegate inside a unit of work named by the caller: Begin, then Commit on success, or
 * Rollback and rethrow on any exception. The Action overload wraps the delegate as a Func that
 * returns a dummy true. Begin is called before the try, so if Begin itself throws, no Rollback
 * runs. A Commit that throws does trigger Rollback.
 */
namespace ObteRo.Application.UnitOfWork;

/// <summary>
/// IUnitOfWork の高階関数ヘルパー。
/// Begin / Commit / Rollback の tryフローを集約し、コールサイトのボイラープレートを削減する。
/// </summary>
public static class UnitOfWorkExtensions
{
    /// <summary>
    /// Beginしてactionを実行し、成功ならCommit、失敗ならRollback。
    /// </summary>
    public static void Execute(this IUnitOfWork unitOfWork, string name, Action action)
    {
        // Checked here because the wrapping lambda would otherwise hide a null action until it
        // runs; the other arguments are checked in the generic overload.
        ArgumentNullException.ThrowIfNull(action);
        Execute<bool>(unitOfWork, name, () =>
        {
            action();
            return true;
        });
    }

    /// <summary>
    /// Beginしてfuncを実行し、成功ならCommitして戻り値を返す、失敗ならRollback。
    /// </summary>
    public static T Execute<T>(this IUnitOfWork unitOfWork, string name, Func<T> func)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(func);

        unitOfWork.Begin(name);
        try
        {
            var result = func();
            unitOfWork.Commit();
            return result;
        }
        catch
        {
            unitOfWork.Rollback();
            // A bare throw keeps the original exception and stack trace after the rollback.
            throw;
        }
    }
}
