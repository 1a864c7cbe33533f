/*
 * Holds program-wide version values, host addresses and groups of string codes, plus small helpers
 * that map codes to descriptions or short codes, validate codes, and convert drive sizes and
 * yes/no text. Nested classes group related codes, and static dictionaries map codes to display
 * text. Version combines the base version, the current Platform value and, when self-hosted, the
 * self-hosted name.
 */
namespace Telreria
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	public class Consts
	{
		#region Version Numbers, Name and Other Tags

		public static int BaseMajorVersion => 5;
		public static int BaseMinorVersion => 565;
		/// <summary>
		/// Example: 5 and 565 give "5.565". The minor part is padded to three digits, so a minor
		/// version of 7 would give "5.007".
		/// </summary>
		public static string BaseVersionString => BaseMajorVersion.ToString() + "." + BaseMinorVersion.ToString("000");

		public static string SelfHostedName = "Production";
		/// <summary>
		/// The initializer runs once per process, so each run gets a new Guid that stays fixed
		/// until exit.
		/// </summary>
		public static Guid SelfHostGuid { get; } = Guid.NewGuid();
		public static string CentralHostAddress = "https://ch001.vendor.example/";
		public static string ManagementConsoleAddress = "https://mc002.vendor.example/";
		public static DateTime SelfHostExpire = DateTime.MaxValue;
		public static readonly bool SelfHosted = false;
		private static readonly string VersionPlatform = Platform ?? "";
		/// <summary>
		/// Platform is read on every access, so the default gives "5.565server". SelfHosted is
		/// false, so no suffix is added.
		/// </summary>
		public static string Version => BaseVersionString + Platform + (SelfHosted ? SelfHostedName : "");
		public static bool CommandLineSetCentralHost = false;

		#endregion


		#region Constants 
		public const string FallBackCentralHostAddress = "https://ch001.vendor.example/";
		public static Guid DemoClientGuid = Guid.Parse("11111111-1111-1111-1111-111111111111");
		public static int OTPByteLengthDefault = 20;
		public static int OTPByteLengthMin = 20;
		
		public const int PassphraseMinimumLength = 8 ;

		public static string Platform = "server";

		#endregion

		public class AccountType
		{
			public static readonly string LocalMachine = "LocalMachine";
			public static readonly string Domain = "Domain";
			public static readonly string AzureAD = "AzureAD";

			public static readonly string Shared = "Shared";

			/// <summary>
			/// Keys with the "Shared" prefix get LAPS descriptions, the others get PAM, and "" maps
			/// to "".
			/// </summary>
			public static readonly Dictionary<string, string> AccountTypeDescriptions = new Dictionary<string, string>() {
				{ LocalMachine 			, "PAM LocalMachine"},
				{ Domain 				, "PAM Domain"},
				{ AzureAD 				, "PAM AzureAD"},
				{ "Shared" + LocalMachine 	, "LAPS LocalMachine"},
				{ "Shared" + Domain 		, "LAPS Domain"},
				{ "Shared" + AzureAD 	, "LAPS AzureAD"},
				{ ""					, ""}
			};

			/// <summary>
			/// The letter names the account kind and the suffix marks plain (P) or Shared (L); for
			/// example, "SharedDomain" gives "D-L". Unknown values are returned unchanged.
			/// </summary>
			public static string AccountTypeToCode(string accountType)
			{
				switch (accountType)
				{
					case "AzureAD": return "A-P";
					case "Domain": return "D-P";
					case "LocalMachine": return "L-P";
					case "SharedAzureAD": return "A-L";
					case "SharedDomain": return "D-L";
					case "SharedLocalMachine": return "L-L";
				}
				return accountType;
			}
			public static string AccountTypeToDescription(string accountType)
			{
				// Unknown types give "", and a null key throws from ContainsKey.
				if (AccountTypeDescriptions.ContainsKey(accountType))
					return AccountTypeDescriptions[accountType];
				return "";
			}

		}
		public class AgentType
		{
			public static readonly string JIT = "JIT";
			private static readonly string Static = "Static"; // deprecated name
			public static readonly string Managed = "Managed";
			/// <summary>
			/// The older "Static" name and the empty string both describe as Managed.
			/// </summary>
			public static readonly Dictionary<string, string> AgentTypeDescriptions = new Dictionary<string, string>() {
				{ JIT		, "Just-In-Time"},
				{ Static	, "Managed"},
				{ Managed	, "Managed"},
				{ ""		, "Managed"}
			};

			public static bool IsManaged(string agentType)
			{
				// The deprecated "Static" name still counts as managed, so older stored values
				// keep working.
				return agentType == Managed || agentType == Static;
			}
			public static bool IsJustInTime(string agentType)
			{
				return agentType == JIT;
			}

			public static string AgentTypeToDescription(string agentType)
			{
				if (AgentTypeDescriptions.ContainsKey(agentType))
					return AgentTypeDescriptions[agentType];
				// Unlike AccountTypeToDescription, an unknown code comes back as itself rather
				// than "".
				return agentType;
			}

		}

		public class AccountStatus
		{
			public static readonly string enable = "enable";
			public static readonly string disable = "disable";
			public static readonly string jit_disable = "jit.disable"; // for tech
			public static readonly string jit_enable = "jit.enable";
			public static readonly string jit_in_use = "jit.in.use";
			public static readonly string jit_enabling = "jit.enabling";
			public static readonly string jit_disabling = "jit.disabling";


		}
		public class TechStatus
		{
			public static readonly string newTech = "new";
			public static readonly string active = "active";
			public static readonly string keychange = "keychange";
			public static readonly string pending = "pending";
			public static readonly string disable = "disable";
			public static readonly string delete = "delete";


		}
		public static string FormatDriveSizeTGMKByte(double size)
		{
			// Thresholds are binary (1024, 1024², 1024³, 1024⁴), and each comparison is strict.
			// Exactly 1024 prints "1024 b", while 1536 prints "1.5 Kb".
			if (size > 1099511627776d)
				return (size / 1099511627776d).ToString("0.0") + " Tb";
			if (size > 1073741824d)
				return (size / 1073741824d).ToString("0.0") + " Gb";
			if (size > 1048576d)
				return (size / 1048576d).ToString("0.0") + " Mb";
			if (size > 1024d)
				return (size / 1024d).ToString("0.0") + " Kb";
			// The cast drops fractions, so 512.9 gives "512 b".
			return ((int)size).ToString() + " b";
		}
		public static double GetDriveSizeTGMKByte(string size_str)
		{
			double size = 0d;
			// Expects a number and a unit separated by a single space. "1.5 Gb" gives 1.5 ×
			// 1073741824 = 1610612736. An unknown unit leaves the number unscaled, and any other
			// shape or an unparsable number gives 0. Parsing uses the current culture, as the
			// formatter above does.
			string[] parts = size_str.Split(new char[] { ' ' });
			if (parts.Length == 2)
			{
				double.TryParse(parts[0], out size);
				if (parts[1].ToLower() == "kb")
					size *= 1024d;
				if (parts[1].ToLower() == "mb")
					size *= 1048576d;
				if (parts[1].ToLower() == "gb")
					size *= 1073741824d;
				if (parts[1].ToLower() == "tb")
					size *= 1099511627776d;
			}
			return size;
		}
		public static bool IsStringYesOneTrue(string str)
        {
			// Null is false and "1" must match exactly; "yes", "y" and "true" are compared
			// ignoring case.
			if (str == null)
				return false;
			if (str == "1")
				return true;
			if (string.Compare(str, "yes", ignoreCase: true) == 0)
				return true;
			if (string.Compare(str, "y", ignoreCase: true) == 0)
				return true;
			if (string.Compare(str, "true", ignoreCase: true) == 0)
				return true;
			return false;
        }
		public static bool IsStringYesOrEmpty(string value)
		{
			// An empty string counts as yes, and a null value throws at ToLower.
			return value.ToLower() == "yes" || value == "";
		}
		public static bool IsStringSuggestOrForce(string value)
		{
			return value.ToLower() == "suggest" || value.ToLower() == "force";
		}
		public class OptionSetFrom
		{
			public static readonly string agent = "agent";
			public static readonly string console = "console";
			public static readonly string never = "never";
		}

		public class VaultAccess
		{
			public static readonly string visible = "visible";
			public static readonly string hidden = "hidden";
			public static readonly Dictionary<string, string> Values = new Dictionary<string, string>()
			{
				{visible, "Visible" }, {hidden, "Hidden" } };

			public static bool IsValid(string value)
			{
				// Matches only exact, case-sensitive keys, the same result as ContainsKey.
				return Values.Any(pair => pair.Key == value);
			}

			public static string ToFriendly(string code)
			{
				// An unrecognised code falls back to the visible code string.
				if (!Values.ContainsKey(code))
					return visible;
				return Values[code];
			}
		}


		public class ReleaseStability
		{
			public static readonly string General = "general";
			public static readonly string Beta = "beta";
			public static readonly string Test = "test";

			public static bool Valid(string stability)
			{
				// The comparison is exact and case-sensitive, so "Beta" is rejected.
				return stability == General || stability == Beta || stability == Test;
			}
		}
		public class ReleaseProduct
		{
			public static readonly string TechClient = "techclient";
			public static readonly string Agent = "agent";
			public static readonly string CentralHost = "centralhost";
			public static readonly string ManagementConsole = "managementconsole";

			public static bool Valid(string product)
            {
				// Accepts only the four lowercase product codes, compared exactly.
				return product == TechClient || product == Agent || product == CentralHost || product == ManagementConsole;

			}
		}
		public class ReleasePlatform
		{
			public static readonly string Windows = "windows";
			public static readonly string MacOS = "macos";
			public static readonly string Azure = "azure";

			public static bool Valid(string platform)
            {
				// Accepts only the three lowercase platform codes, compared exactly.
				return platform == Windows || platform == MacOS || platform == Azure;

			}
		}
	}
}
