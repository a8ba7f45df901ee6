/*
 * Loads INI text from embedded resources and reads key/value settings from one section.
 * IniResourceLoader finds the loaded assembly that owns a resource name and reads the resource
 * with a given encoding or with Shift JIS. IniValueParser.ParseSection turns the text into a
 * case-insensitive dictionary for one section. RequireValue and ParseDouble then extract
 * individual values, throwing on missing or unparsable data.
 */
using System.Globalization;

namespace ObteRo.Infrastructure.Ini;

internal static class IniResourceLoader
{
private const int ShiftJisCodePage = 932;

public static string LoadFromEmbeddedResource(System.Reflection.Assembly resourceAssembly, string resourceName, System.Text.Encoding encoding)
{
ArgumentNullException.ThrowIfNull(resourceAssembly);
ArgumentNullException.ThrowIfNull(encoding);

try
{
// A missing resource raises FileNotFoundException here, which the catch below wraps.
using var stream = resourceAssembly.GetManifestResourceStream(resourceName)
?? throw new FileNotFoundException($"埋め込みリソースが見つかりません: {resourceName}");
// A byte order mark in the resource overrides the encoding passed in.
using var reader = new StreamReader(stream, encoding, detectEncodingFromByteOrderMarks: true);
return reader.ReadToEnd();
}
catch (Exception ex)
{
// Every failure, including a missing resource, surfaces as InvalidOperationException with the
// original exception kept as the inner exception.
throw new InvalidOperationException($"INIの読み込みエラー: {ex.Message}", ex);
}
}

public static string LoadFromEmbeddedResourceShiftJis(System.Reflection.Assembly resourceAssembly, string resourceName)
{
// .NET (Core) runtimes ship without legacy code pages, so the provider must be registered before
// GetEncoding can return code page 932.
System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
var encoding = System.Text.Encoding.GetEncoding(ShiftJisCodePage);
return LoadFromEmbeddedResource(resourceAssembly, resourceName, encoding);
}

public static System.Reflection.Assembly ResolveResourceAssembly(string resourceName)
{
ArgumentException.ThrowIfNullOrWhiteSpace(resourceName);

var resourceAssembly = FindResourceAssembly(resourceName);
// If no loaded assembly has the resource, the executing assembly is returned. A later load from it
// then fails with the wrapped not-found error.
return resourceAssembly ?? System.Reflection.Assembly.GetExecutingAssembly();
}

public static System.Reflection.Assembly? FindResourceAssembly(string resourceName)
{
ArgumentException.ThrowIfNullOrWhiteSpace(resourceName);

foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
{
string[] resourceNames;
// Dynamic assemblies throw NotSupportedException from GetManifestResourceNames, so they are
// skipped.
try
{
resourceNames = assembly.GetManifestResourceNames();
}
catch (NotSupportedException)
{
continue;
}

foreach (var name in resourceNames)
{
// Names must match exactly and case-sensitively. The first assembly in AppDomain order that
// contains the name wins.
if (string.Equals(name, resourceName, StringComparison.Ordinal))
{
return assembly;
}
}
}

return null;
}
}

internal static class IniValueParser
{
public static Dictionary<string, string> ParseSection(string iniText, string sectionName)
{
if (string.IsNullOrWhiteSpace(iniText))
{
throw new InvalidDataException("INIの内容が空です。");
}

// Keys compare case-insensitively. A later duplicate key, in any casing, overwrites the earlier
// value.
var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
using var reader = new StringReader(iniText);

string? line;
var inTargetSection = false;

while ((line = reader.ReadLine()) is not null)
{
var trimmed = line.Trim();
// Only whole-line comments are skipped. A ';' after a value stays part of the value.
if (string.IsNullOrWhiteSpace(trimmed) ||
trimmed.StartsWith(";", StringComparison.Ordinal) ||
trimmed.StartsWith("#", StringComparison.Ordinal))
{
continue;
}

if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
{
// Strips the brackets and surrounding spaces, so "[ Main ]" gives "Main".
var currentSection = trimmed[1..^1].Trim();
// Each header resets the flag. If the target section appears more than once, every occurrence
// contributes keys.
inTargetSection = string.Equals(currentSection, sectionName, StringComparison.OrdinalIgnoreCase);
continue;
}

if (!inTargetSection)
{
continue;
}

var separatorIndex = trimmed.IndexOf('=', StringComparison.Ordinal);
// Lines without '=' (index -1) or starting with '=' (index 0) are ignored. Splitting at the first
// '=' makes "a=b=c" give key "a" and value "b=c".
if (separatorIndex <= 0)
{
continue;
}

var key = trimmed[..separatorIndex].Trim();
var value = trimmed[(separatorIndex + 1)..].Trim();

if (!string.IsNullOrWhiteSpace(key))
{
settings[key] = value;
}
}

// An empty result covers both a missing section and a section with no usable key lines. Both throw
// the same error.
if (settings.Count == 0)
{
throw new InvalidDataException($"INIファイルにセクション '{sectionName}' が存在しません。");
}

return settings;
}

public static string RequireValue(IReadOnlyDictionary<string, string> settings, string key)
{
// An absent key and a blank value are treated alike and both throw.
if (!settings.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
{
throw new InvalidDataException($"'{key}' の値が見つかりません。");
}

return value.Trim();
}

public static double ParseDouble(string valueText, string keyName)
{
// The invariant culture is tried first, so "1,234.5" becomes 1234.5. The current culture is used
// only when invariant parsing fails.
if (double.TryParse(
valueText,
NumberStyles.Float | NumberStyles.AllowThousands,
CultureInfo.InvariantCulture,
out var value))
{
return value;
}

if (double.TryParse(
valueText,
NumberStyles.Float | NumberStyles.AllowThousands,
CultureInfo.CurrentCulture,
out value))
{
return value;
}

throw new FormatException($"'{keyName}' の値が数値として解釈できません: {valueText}");
}
}
