/*
 * Null-returning JsonElement helpers: property lookup that tolerates non-object elements, and
 * lenient date parsing.
 */
using System.Text.Json;

namespace Baton.AccountLogin;

internal static class JsonExt
{
	public static JsonElement? GetPropertyOrDefault(this JsonElement e, string name)
		=> e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
			? v : (JsonElement?)null;

	public static DateTime? GetDateTimeOrNull(this JsonElement e)
	{
		try
		{
			// Non-string kinds and unparseable text both fall through to null.
			if (e.ValueKind == JsonValueKind.String && DateTime.TryParse(e.GetString(), out var dt))
				return dt;
		}
		catch { }
		return null;
	}
}
