using System.Text.Json.Nodes;
using Ralnelia.Core.Json;

namespace Ralnelia.Core.Account;

/// <summary>
/// PocketBase record auth for the account: a bearer token plus the account's
/// identity properties.
/// </summary>
public sealed record AccountSession(
	string Token,
	string UserId,
	string Username,
	string? Phone = null,
	string? Email = null,
	int? FounderNo = null)
{
	/// <summary>
	/// Username and FounderNo keep their current values when the record lacks them. Phone and Email
	/// are replaced outright, so a missing or empty field clears them.
	/// </summary>
	internal AccountSession Update(JsonObject record) => this with
	{
		Username = record.GetString("username") ?? Username,
		Phone = NonEmpty(record.GetString("phone")),
		Email = NonEmpty(record.GetString("email")),
		FounderNo = record.GetInt("founderNo") ?? FounderNo
	};

	private static string? NonEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
}
