/*
 * Supplies one MSAL public client application, built on first access from a fixed client id,
 * authority and default redirect URI, and shared by every caller for the process. Scopes lists the
 * permission to request with it.
 */
using System;
using Microsoft.Identity.Client;

namespace ObteRo.Infrastructure.Auth
{
    /// <summary>
    /// MsalPublicClient のシングルトンプロバイダ
    /// </summary>
    internal static class MsalClientProvider
    {
        private const string ClientId = "YOUR_CLIENT_ID";
        private const string Authority = "https://login-tenant.example/login-tenant.onmicrosoft.example/GuestUser";
        public static readonly string[] Scopes =
        {
            "api://YOUR_API_APP_ID/Usage.Write"
        };

        /// <summary>
        /// Lazy's default mode runs the builder once even when several threads read Client at the
        /// same time; later reads get the same instance.
        /// </summary>
        private static readonly Lazy<IPublicClientApplication> LazyClient =
            new Lazy<IPublicClientApplication>(() => PublicClientApplicationBuilder
                .Create(ClientId)
                .WithAuthority(Authority)
                .WithDefaultRedirectUri()
                .Build());

        public static IPublicClientApplication Client => LazyClient.Value;
    }
}
