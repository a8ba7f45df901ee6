/*
 * Keeps the signed-in user in a static field guarded by one lock. Every instance of this
 * repository therefore shares a single current user for the process, and reads, writes and clears
 * never interleave.
 */
using System;

namespace ObteRo.Infrastructure.Auth
{
    /// <summary>
    /// 認証済みユーザー情報のメモリ保存リポジトリ実装
    /// </summary>
    public class InMemoryAuthenticationSessionRepository : Domain.Auth.IAuthenticationSessionRepository
    {
        private static Domain.Auth.AuthenticatedUserEntity? _currentUser;
        private static readonly object SyncRoot = new object();

        public Domain.Auth.AuthenticatedUserEntity? GetCurrent()
        {
            lock (SyncRoot)
            {
                return _currentUser;
            }
        }

        public void SetCurrent(Domain.Auth.AuthenticatedUserEntity user)
        {
            // Null is rejected, so GetCurrent returns null only before the first SetCurrent or
            // after Clear.
            ArgumentNullException.ThrowIfNull(user);

            lock (SyncRoot)
            {
                _currentUser = user;
            }
        }

        public void Clear()
        {
            lock (SyncRoot)
            {
                _currentUser = null;
            }
        }
    }
}
