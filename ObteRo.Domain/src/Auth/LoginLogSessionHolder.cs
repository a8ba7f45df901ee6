/*
 * Keeps one process-wide current log session ID and a history of every ID that is set or created,
 * all under one lock. Set replaces the current ID, and GetOrCreate makes one only when none exists
 * yet. Both append to the history, so the history records IDs in the order they became current.
 */
using System;
using System.Collections.Generic;

namespace ObteRo.Domain.Auth
{
    /// <summary>
    /// ログイン単位のログセッションIDを保持する。発行したIDはすべて記録する。
    /// </summary>
    public static class LoginLogSessionHolder
    {
        private static readonly object SyncRoot = new object();
        private static readonly List<Guid> IssuedSessionIds = new List<Guid>();
        private static Guid? _current;

        /// <summary>
        /// 現在のログセッションIDを設定します。
        /// </summary>
        public static void Set(Guid sessionId)
        {
            lock (SyncRoot)
            {
                _current = sessionId;
                // The history is not deduplicated, so setting the same ID twice records it twice.
                IssuedSessionIds.Add(sessionId);
            }
        }

        /// <summary>
        /// 現在のログセッションIDを返します。未設定の場合は新しく発行します。
        /// </summary>
        public static Guid GetOrCreate()
        {
            lock (SyncRoot)
            {
                if (_current is null)
                {
                    _current = Guid.NewGuid();
                    IssuedSessionIds.Add(_current.Value);
                }

                return _current.Value;
            }
        }

        /// <summary>
        /// これまでに発行したすべてのログセッションIDを発行順に返します。
        /// </summary>
        public static IReadOnlyList<Guid> GetAllIssuedSessionIds()
        {
            lock (SyncRoot)
            {
                // Returns a snapshot copy, so callers can enumerate it after the lock is released
                // while later calls keep appending.
                return IssuedSessionIds.ToArray();
            }
        }
    }
}
