using System;

namespace ObteRo.Domain.Auth
{
    /// <summary>
    /// ライセンスチェック結果を表すValue Object
    /// </summary>
    public sealed record LicenseCheckResultValueObject
    {
        /// <summary>
        /// ユーザーランク
        /// </summary>
        public UserRank Rank { get; }

        /// <summary>
        /// 最新アドインバージョン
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
        /// ライセンスチェック結果を作成します
        /// </summary>
        /// <param name="rank">ユーザーランク</param>
        /// <param name="latestAddinVersion">最新バージョン</param>
        /// <param name="addinUrl">アドインダウンロードURL</param>
        /// <param name="termsUrl">利用規約URL</param>
        /// <param name="privacyUrl">プライバシーポリシーURL</param>
        public LicenseCheckResultValueObject(
            UserRank rank,
            string latestAddinVersion,
            string addinUrl,
            string termsUrl,
            string privacyUrl)
        {
            // No argument is validated: any string may be null and is stored as given. Being a
            // record, two results are equal only when the rank and all four strings match, unlike
            // the user entity, which matches on ID alone.
            Rank = rank;
            LatestAddinVersion = latestAddinVersion;
            AddinUrl = addinUrl;
            TermsUrl = termsUrl;
            PrivacyUrl = privacyUrl;
        }
    }
}
