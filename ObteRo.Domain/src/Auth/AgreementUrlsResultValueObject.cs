/*
 * Holds three link strings (privacy policy, terms of use and a YouTube playlist URL) as one
 * record. The constructor and Deconstruct use the same order, so positional construction and
 * deconstruction match.
 */
namespace ObteRo.Domain.Auth;

public sealed record AgreementUrlsResultValueObject
{
    public AgreementUrlsResultValueObject(
        string PrivacyPolicy,
        string TermsOfUse,
        string YouTubePlayListUrl)
    {
        // `this.` is required because each parameter shares its property's name; no argument is
        // checked, so null or empty strings are stored as given.
        this.PrivacyPolicy = PrivacyPolicy;
        this.TermsOfUse = TermsOfUse;
        this.YouTubePlayListUrl = YouTubePlayListUrl;
    }
    public string PrivacyPolicy { get; init; }
    public string TermsOfUse { get; init; }
    public string YouTubePlayListUrl { get; init; }

    public void Deconstruct(
        out string PrivacyPolicy,
        out string TermsOfUse,
        out string YouTubePlayListUrl)
    {
        PrivacyPolicy = this.PrivacyPolicy;
        TermsOfUse = this.TermsOfUse;
        YouTubePlayListUrl = this.YouTubePlayListUrl;
    }
}
