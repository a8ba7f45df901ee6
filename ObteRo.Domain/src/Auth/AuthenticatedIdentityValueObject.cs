using System;

namespace ObteRo.Domain.Auth
{
    /// <summary>
    /// 認証済みユーザーのIDを保持するValue Object
    /// </summary>
    public sealed record AuthenticatedIdentityValueObject
    {
        /// <summary>
        /// ユーザーID（UUID）
        /// </summary>
        public string UserId { get; }

        /// <summary>
        /// ユーザー名
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// メールアドレス
        /// </summary>
        public string Email { get; }

        /// <summary>
        /// テナントID
        /// </summary>
        public string TenantId { get; }

        /// <summary>
        /// 認証済みユーザーのID情報を作成します
        /// </summary>
        /// <param name="userId">ユーザーID</param>
        /// <param name="name">ユーザー名</param>
        /// <param name="email">メールアドレス</param>
        /// <param name="tenantId">テナントID</param>
        public AuthenticatedIdentityValueObject(string userId, string name, string email, string tenantId)
        {
            // A user ID made only of whitespace is rejected like null or empty; no other argument
            // is checked.
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new ArgumentException("ユーザーIDを指定してください。", nameof(userId));
            }

            UserId = userId;
            // Null name, email and tenant become empty strings, so readers never see null and
            // record equality treats null and empty input alike.
            Name = name ?? string.Empty;
            Email = email ?? string.Empty;
            TenantId = tenantId ?? string.Empty;
        }
    }
}
