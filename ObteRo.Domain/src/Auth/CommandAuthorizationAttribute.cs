/*
 * Marks a command class with the rank needed to run it. Derived classes inherit the mark, and a
 * class can carry it only once.
 */
using System;

namespace ObteRo.Domain.Auth
{
    /// <summary>
    /// コマンドの実行に必要なランクを指定する属性
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public sealed class CommandAuthorizationAttribute : Attribute
    {
        /// <summary>
        /// 実行に必要なランク
        /// </summary>
        public UserRank RequiredRank { get; }

        public CommandAuthorizationAttribute(UserRank requiredRank)
        {
            RequiredRank = requiredRank;
        }
    }
}
