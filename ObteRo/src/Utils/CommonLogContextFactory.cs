using System;
using System.Reflection;
using ObteRo.Domain.Logging;

namespace ObteRo.Utils;

/// <summary>
/// アドイン共通のログ文脈を作成する。
/// </summary>
public static class CommonLogContextFactory
{
    /// <summary>
    /// The context carries the add-in's informational version and assembly name. It has no session
    /// id (Guid.Empty) and no user id; callers that have them build their own context.
    /// </summary>
    public static CommonLogContextValueObject Create(string revitVersion, string username)
    {
        var assembly = Assembly.GetExecutingAssembly();
        var addinVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                               ?.InformationalVersion
                           ?? "unknown";
        return new CommonLogContextValueObject(revitVersion, username, addinVersion, assembly.GetName().Name ?? string.Empty, Guid.Empty);
    }
}
