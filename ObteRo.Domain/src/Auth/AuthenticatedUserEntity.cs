using System;

namespace ObteRo.Domain.Auth
{
    /// <summary>
    /// 認証済みユーザーを表すエンティティ
    /// </summary>
    public class AuthenticatedUserEntity : IEquatable<AuthenticatedUserEntity>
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
        /// ユーザーのランク
        /// </summary>
        public UserRank Rank { get; }

        /// <summary>
        /// 最新のアドインバージョン
        /// </summary>
        public string LatestAddinVersion { get; }

        /// <summary>
        /// アドインダウンロードURL
        /// </summary>
        public string AddinUrl { get; }

        /// <summary>
        /// 利用規約URL
        /// </summary>
        public string TermsUrl { get; }

        /// <summary>
        /// プライバシーポリシーURL
        /// </summary>
        public string PrivacyUrl { get; }

        /// <summary>
        /// 認証済みユーザーを作成します
        /// </summary>
        /// <param name="userId">ユーザーID</param>
        /// <param name="name">ユーザー名</param>
        /// <param name="email">メールアドレス</param>
        /// <param name="tenantId">テナントID</param>
        /// <param name="rank">ユーザーランク</param>
        /// <param name="latestAddinVersion">最新アドインバージョン</param>
        /// <param name="addinUrl">アドインダウンロードURL</param>
        /// <param name="termsUrl">利用規約URL</param>
        /// <param name="privacyUrl">プライバシーポリシーURL</param>
        public AuthenticatedUserEntity(
            string userId,
            string name,
            string email,
            string tenantId,
            UserRank rank,
            string latestAddinVersion = null,
            string addinUrl = null,
            string termsUrl = null,
            string privacyUrl = null)
        {
            // Only the user ID is required; whitespace-only IDs are rejected, so UserId is never
            // null and GetHashCode can call it directly.
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new ArgumentException("ユーザーIDを指定してください。", nameof(userId));
            }

            UserId = userId;
            Name = name ?? string.Empty;
            Email = email ?? string.Empty;
            TenantId = tenantId ?? string.Empty;
            Rank = rank;
            // Unlike the identity fields, the version and the three URLs are stored as given and
            // may be null.
            LatestAddinVersion = latestAddinVersion;
            AddinUrl = addinUrl;
            TermsUrl = termsUrl;
            PrivacyUrl = privacyUrl;
        }

        /// <summary>
        /// 同一性の判定
        /// </summary>
        public bool Equals(AuthenticatedUserEntity? other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Identity is the user ID alone, compared ordinally and case-sensitively; entities
            // differing in name, rank or URLs still count as equal.
            return UserId == other.UserId;
        }

        /// <summary>
        /// 同一性の判定
        /// </summary>
        public override bool Equals(object? obj)
        {
            // Objects of any other type become null through the cast and so compare unequal.
            return Equals(obj as AuthenticatedUserEntity);
        }

        /// <summary>
        /// ハッシュコードの生成
        /// </summary>
        public override int GetHashCode()
        {
            // Hashes only UserId to stay consistent with Equals; string hashes vary between
            // process runs, so never persist this value.
            return UserId.GetHashCode();
        }
    }
}
