namespace ObteRo.Application.UnitOfWork;

/// <summary>
/// 作業単位（トランザクション）を表すインターフェース。
/// Begin / Commit / Rollback は1件の変更、BeginGroup / CommitGroup / RollbackGroup は
/// 複数の変更をまとめたグループを扱う。
/// </summary>
public interface IUnitOfWork
{
    /// <summary>トランザクションを開始する。</summary>
    void Begin(string name);

    /// <summary>トランザクションを確定する。</summary>
    void Commit();

    /// <summary>トランザクションを取り消す。</summary>
    void Rollback();

    /// <summary>トランザクショングループを開始する。</summary>
    void BeginGroup(string name);

    /// <summary>トランザクショングループを確定する。</summary>
    void CommitGroup();

    /// <summary>トランザクショングループを取り消す。</summary>
    void RollbackGroup();
}
