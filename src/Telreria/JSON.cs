/*
 * Wraps System.Text.Json around one shared option set that allows trailing commas, includes public
 * fields, matches property names case-insensitively, keeps names as written and ignores reference
 * cycles. Every serialize and deserialize helper uses it, and SerializePretty uses an indented
 * copy. SetDefaultJsonOptions copies the same settings onto another options object, and
 * TryDeserialize turns any failure into the caller's default.
 */
namespace Telreria
{
	using System;
	using System.IO;
	using System.Text.Json;
	using System.Text.Json.Serialization;

	public class JSON
	{
		public static JsonSerializerOptions DefaultJSONOptions = new JsonSerializerOptions
		{
			AllowTrailingCommas = true,
			IncludeFields = true,
			PropertyNameCaseInsensitive = true,
			DictionaryKeyPolicy = null,
			PropertyNamingPolicy = null,
			ReferenceHandler = ReferenceHandler.IgnoreCycles
		};
		public static void SetDefaultJsonOptions(JsonSerializerOptions opts)
		{
			opts.AllowTrailingCommas = DefaultJSONOptions.AllowTrailingCommas;
			opts.IncludeFields = DefaultJSONOptions.IncludeFields;
			opts.PropertyNameCaseInsensitive = DefaultJSONOptions.PropertyNameCaseInsensitive;
			opts.DictionaryKeyPolicy = DefaultJSONOptions.DictionaryKeyPolicy;
			opts.PropertyNamingPolicy = DefaultJSONOptions.PropertyNamingPolicy;
			opts.ReferenceHandler = DefaultJSONOptions.ReferenceHandler;

		}

		public static string Serialize<T>(T input)
		{
			return JsonSerializer.Serialize(input, DefaultJSONOptions);
		}
		public static void Serialize<T>(StreamWriter sw, T input)
		{
			// Serializes straight to the writer's underlying stream rather than through the
			// StreamWriter itself.
			JsonSerializer.Serialize(sw.BaseStream, input, typeof(T), DefaultJSONOptions);
		}

		public static string SerializePretty<T>(T input)
		{
			// Copying leaves the shared defaults unmodified for every other caller.
			var opts = new JsonSerializerOptions(DefaultJSONOptions);
			opts.WriteIndented = true; // careful, this will spam log files
			return JsonSerializer.Serialize(input, opts);
		}
		public static string FixPossibleNullGuids(string json)
		{
			// Only a key ending in Guid and followed by a comma is rewritten: "OwnerGuid":null,
			// becomes "OwnerGuid":"00000000-0000-0000-0000-000000000000",. A last property before
			// a closing brace is left as it is.
			return json
				.Replace("Guid\":null,", $"Guid\":\"{Guid.Empty}\",")
				.Replace("Guid\":\"\",", $"Guid\":\"{Guid.Empty}\",");
		}
		public static T TryDeserialize<T>(string input, T defaultValue)
		{
			try
			{
				return Deserialize<T>(input);
			}
			catch(Exception)
            {
				// Any exception, including malformed or null input, yields the supplied default.
				return defaultValue;
			}
		}
		public static T Deserialize<T>(string input)
		{
			return JsonSerializer.Deserialize<T>(input, DefaultJSONOptions);
		}
	}
}
