/*
 * Cleans and checks strings meant as directory account names. The name sanitizer first calls
 * RemoveAllWhiteSpace, then truncates and deletes a fixed punctuation set. MakeSAMAccountName
 * shortens to 20 characters and drops trailing periods. IsValidActiveDirectoryName accepts only
 * letters, digits, periods and underscores.
 */
namespace Telreria
{
public static class ActiveDirectoryUtility
{
	public static string RemoveAllWhiteSpace(this string dirty)
	{
		return dirty.Replace("\n", "").Replace("\r", "").Replace(" ", "").Replace("\t", "");
	}

	public static string SanitizeForActiveDirectoryName(this string dirty)
	{
		var sanitized = dirty.RemoveAllWhiteSpace();
		// Truncation happens before punctuation removal, so the result can be shorter than 100: a
		// 100-character input with three commas comes back with 97.
		if(sanitized.Length>100)
			sanitized = sanitized.Substring(0, 100);
		sanitized = sanitized.Replace("\"", "");
		sanitized = sanitized.Replace("\\", "");
		sanitized = sanitized.Replace("/", "");
		sanitized = sanitized.Replace("[", "");
		sanitized = sanitized.Replace("]", "");
		sanitized = sanitized.Replace(":", "");
		sanitized = sanitized.Replace(";", "");
		sanitized = sanitized.Replace("|", "");
		sanitized = sanitized.Replace("=", "");
		sanitized = sanitized.Replace(",", "");
		sanitized = sanitized.Replace("+", "");
		sanitized = sanitized.Replace("*", "");
		sanitized = sanitized.Replace("?", "");
		sanitized = sanitized.Replace("<", "");
		sanitized = sanitized.Replace(">", "");
		sanitized = sanitized.Replace("@", "");

		return sanitized;

	}

	public static string MakeSAMAccountName(string accountName)
	{
		// sam account name is max 20 characters
		// can't end with a period
		var sam = accountName.Length > 20 ? accountName.Substring(0, 20) : accountName;
		// Every trailing period is removed, not just one: "ab.." becomes "ab", and a name made
		// only of periods becomes empty.
		while (sam.EndsWith("."))
			sam = sam.Substring(0, sam.Length - 1);
		return sam;
	}

	/// <summary>
	/// valid alphabet at the oldest schema of Active Directory
	/// </summary>
	/// <param name="username"></param>
	/// <returns></returns>
	public static bool IsValidActiveDirectoryName(string username)
	{
		// An empty string passes because the loop never runs, and char.IsLetter also accepts
		// non-ASCII letters such as "é".
		foreach (var c in username)
		{
			bool IsValid = false;
			if (char.IsDigit(c)) IsValid = true;
			if (char.IsLetter(c)) IsValid = true;
			if (c == '.') IsValid = true;
			if (c == '_') IsValid = true;
			if (!IsValid)
				return false;
		}
		return true;
	}

}


}
