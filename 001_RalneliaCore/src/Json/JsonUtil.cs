using System;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;

namespace Ralnelia.Core.Json;

/// Parse/serialize and field accessors shared by the sync envelope and the PocketBase
/// wire layer, so properties are read and written by NAME. Values stay tree-level
/// (System.Text.Json.Nodes.JsonNode) throughout: serialization of JsonNode trees
/// preserves property order and numeric text.
public static class JsonUtil
{
	/// <summary>
	/// Shared by Serialize; indented output with literal UTF-8.
	/// </summary>
	public static readonly JsonSerializerOptions WriteOptions = new()
	{
		WriteIndented = true,
		// Write non-ASCII text as literal UTF-8 rather than escaping it.
		Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
	};

	public static readonly JsonNodeOptions NodeOptions = new()
	{
		PropertyNameCaseInsensitive = false
	};

	/// <summary>
	/// Strict parsing rejects trailing commas and comments with JsonException.
	/// </summary>
	public static readonly JsonDocumentOptions DocumentOptions = new()
	{
		AllowTrailingCommas = false,
		CommentHandling = JsonCommentHandling.Disallow
	};

	/// Strict parse of a JSON text (no trailing commas, no comments, case-sensitive
	/// names). Throws JsonException on invalid input.
	public static JsonNode Parse(string text) =>
		JsonNode.Parse(text, NodeOptions, DocumentOptions)!;

	/// Serialize a tree; the text "null" for a null tree.
	public static string Serialize(JsonNode? node) =>
		node?.ToJsonString(WriteOptions) ?? "null";

	/// ISO-8601 UTC text for the pack wire format (UTC, millisecond precision).
	public static string FormatDate(DateTime value) =>
		value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
			CultureInfo.InvariantCulture);

	/// PocketBase record date format ("2026-04-05 23:56:45.313Z").
	public static string FormatPocketBaseDate(DateTime value) =>
		value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff'Z'",
			CultureInfo.InvariantCulture);

	/// <summary>
	/// Text without an offset is taken as UTC. Blank or unparseable text gives null rather than
	/// throwing; the result is always UTC.
	/// </summary>
	public static DateTime? ParseDate(string? text) =>
		string.IsNullOrWhiteSpace(text) ? null :
		DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
			DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
			DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeUniversal,
			out var d) ? d.UtcDateTime : null;

	/// Canonical GUID text: uppercase with dashes.
	public static string FormatGuid(Guid value) => value.ToString("D").ToUpperInvariant();

	/// <summary>
	/// Null or unparseable text gives null. Any form Guid.TryParse accepts, including lowercase, is
	/// read.
	/// </summary>
	public static Guid? ParseGuid(string? text) =>
		Guid.TryParse(text, out var g) ? g : null;

	/// A fresh GUID.
	public static Guid NewId() => Guid.NewGuid();

	/// Deep structural equality for tree comparison (property order is not relevant
	/// to semantic equality of record data).
	public static bool DeepEquals(JsonNode? a, JsonNode? b)
	{
		// Two nulls are equal and one null against a node is unequal. A JSON null literal parses
		// to a null node, so it compares the same way as an absent array element.
		if (a == null || b == null) return a == null && b == null;
		switch (a)
		{
			// The count check plus a lookup of every key of a proves both objects have the same
			// key set; order is ignored, names match case-sensitively.
			case JsonObject ao when b is JsonObject bo:
				if (ao.Count != bo.Count) return false;
				foreach (var (key, av) in ao)
					if (!bo.TryGetPropertyValue(key, out var bv) || !DeepEquals(av, bv))
						return false;
				return true;
			case JsonArray aa when b is JsonArray ba:
				if (aa.Count != ba.Count) return false;
				for (int i = 0; i < aa.Count; i++)
					if (!DeepEquals(aa[i], ba[i])) return false;
				return true;
			// Values must share a kind. True, False and Null then need no further check.
			case JsonValue av when b is JsonValue bv:
				var ak = av.GetValueKind();
				var bk = bv.GetValueKind();
				if (ak != bk) return false;
				if (ak == JsonValueKind.String)
					return av.GetValue<string>() == bv.GetValue<string>();
				// Numbers compare by value, so 1, 1.0 and 1e0 are equal even though their text
				// differs.
				if (ak == JsonValueKind.Number)
					return NumberOf(av) == NumberOf(bv);
				return true;
			default:
				return false;
		}
	}

	// ---- Field access ----

	public static string? GetString(this JsonObject o, string key)
	{
		// Only a JSON string counts. A number or bool under the key gives null rather than its
		// text.
		if (!o.TryGetPropertyValue(key, out var v) || v is not JsonValue jv)
			return null;
		return jv.GetValueKind() == JsonValueKind.String ? jv.GetValue<string>() : null;
	}

	public static bool? GetBool(this JsonObject o, string key)
	{
		// Only true/false literals count; strings such as "true" give null.
		if (!o.TryGetPropertyValue(key, out var v) || v is not JsonValue jv)
			return null;
		return jv.GetValueKind() switch
		{
			JsonValueKind.True => true,
			JsonValueKind.False => false,
			_ => null
		};
	}

	public static double? GetDouble(this JsonObject o, string key)
	{
		if (!o.TryGetPropertyValue(key, out var v) || v is not JsonValue jv)
			return null;
		return jv.GetValueKind() == JsonValueKind.Number ? NumberOf(jv) : null;
	}

	/// The numeric value of a number node; falls back to parsing its JSON text.
	public static double NumberOf(JsonValue v) =>
		v.TryGetValue<double>(out var d) ? d :
		double.Parse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture);

	/// A whole number within int range; null for a fractional or out-of-range
	/// number.
	public static int? GetInt(this JsonObject o, string key)
	{
		var d = o.GetDouble(key);
		// A whole number inside int range converts: 3.0 gives 3, while 2.5 or 3e9 gives null, as
		// does a missing or non-number field.
		return d is { } n and >= int.MinValue and <= int.MaxValue &&
			Math.Floor(n) == n ? (int)n : null;
	}

	public static DateTime? GetDate(this JsonObject o, string key) =>
		ParseDate(o.GetString(key));

	public static Guid? GetGuid(this JsonObject o, string key) =>
		ParseGuid(o.GetString(key));

	/// <summary>
	/// A missing key, JSON null or a node of another type all give null.
	/// </summary>
	public static JsonObject? GetObject(this JsonObject o, string key) =>
		o.TryGetPropertyValue(key, out var v) ? v as JsonObject : null;

	public static JsonArray? GetArray(this JsonObject o, string key) =>
		o.TryGetPropertyValue(key, out var v) ? v as JsonArray : null;

	public static void SetString(this JsonObject o, string key, string? value)
	{
		// Null removes the property rather than writing a JSON null.
		if (value == null) o.Remove(key);
		else o[key] = value;
	}

	public static void SetBool(this JsonObject o, string key, bool? value)
	{
		if (value is not { } b) o.Remove(key);
		else o[key] = b;
	}

	/// Stores as an integer when the value is whole, otherwise as a double.
	public static void SetNumber(this JsonObject o, string key, double? value)
	{
		if (value is not { } d) { o.Remove(key); return; }
		// Whole values under 1e15 are written as integer text, so 42.0 becomes 42. The bound keeps
		// the long cast exact, well below 2^53. Larger or fractional values stay double.
		if (Math.Floor(d) == d && Math.Abs(d) < 1e15)
			o[key] = (long)d;
		else
			o[key] = d;
	}

	public static void SetDate(this JsonObject o, string key, DateTime? value) =>
		o.SetString(key, value is { } d ? FormatDate(d) : null);

	public static void SetGuid(this JsonObject o, string key, Guid? value) =>
		o.SetString(key, value is { } g ? FormatGuid(g) : null);

	/// <summary>
	/// An empty string is dropped the same way as null.
	/// </summary>
	public static void SetStringOmitEmpty(this JsonObject o, string key, string? value) =>
		o.SetString(key, string.IsNullOrEmpty(value) ? null : value);

	/// false omits the field entirely.
	public static void SetFlag(this JsonObject o, string key, bool value) =>
		o.SetBool(key, value ? true : null);

	/// Deep copy (a tree cannot have two parents, so a node must be cloned before it
	/// is placed into another tree).
	public static JsonObject CloneObject(JsonObject o) =>
		(JsonObject)o.DeepClone();
}

/// <summary>The server's record dates (clientUpdated), millisecond precision.</summary>
public static class PbDate
{
	public static string Format(DateTime value) => JsonUtil.FormatPocketBaseDate(value);

	public static DateTime? Parse(string? text) => JsonUtil.ParseDate(text);
}
