/*
 * Defines the data shapes passed through a REST interface, all nested inside RESTData. They cover
 * techs, domains, rights and their groups, triplets that tie one group of each kind together, tech
 * and vault credentials held as already-encrypted strings, scheduled and CSV reports, and release
 * and mobile-share records. Most string fields start as "" so an unset value reads as empty rather
 * than null. The group types, Right, Tech, Domain and the triplet compare and hash by their
 * integer id alone. Report types pair a static CSVHeaders string with a CSVUnescaped list whose
 * values the caller must escape before writing.
 */
using System;
using System.Collections.Generic;

namespace Telreria
{
	public class RESTData
	{
		/// <summary>
		/// RESTData holds no state of its own; its nested classes are reached as RESTData.X.
		/// </summary>
		public RESTData()
		{
		}

		/// <summary>
		/// Base result shape; the failure and success subclasses can be returned anywhere a
		/// SimpleReturn is expected. Success, Error and Id start as false and 0.
		/// </summary>
		public class SimpleReturn
		{
			public string
				Status = "",
				Message = "",
				Data = "";
			public bool Success;
			public int Error;
			public int Id;

			/// <summary>
			/// Mutates this instance and returns it so it can be chained, as in return new
			/// SimpleReturn().SetSuccess(). Data and Id are left as they were.
			/// </summary>
			public SimpleReturn SetSuccess()
			{
				Success = true;
				Status = "Success";
				Message = "Success";
				return this;
			}
		}

		/// <summary>
		/// Sets the same three success fields as SetSuccess but lets the caller pick Message and
		/// Data. For example, new SimpleSuccess("Saved", "42") gives Status "Success", Message
		/// "Saved" and Data "42".
		/// </summary>
		public class SimpleSuccess : SimpleReturn
		{
			public SimpleSuccess(string message = "Success", string data = "")
			{
				Success = true;
				Status = "Success";
				Message = message;
				Data = data;
			}
		}

		/// <summary>
		/// Status is always "Fail" and only Message varies; Data stays "" and Error stays 0 unless
		/// set afterwards.
		/// </summary>
		public class SimpleFailure : SimpleReturn
		{
			public SimpleFailure(string message = "Fail")
			{
				Success = false;
				Status = "Fail";
				Message = message;
			}
		}

		/// <summary>
		/// Counts as a failure, with Success false and Status "Fail". The parameterless form sets
		/// Message to "Default".
		/// </summary>
		public class SimpleDefault : SimpleFailure
		{
			public SimpleDefault() : base("Default")
			{
			}

			public SimpleDefault(string defaultMessage) : base(defaultMessage)
			{
			}
		}

		public class TechGroup
		{
			public string Name = "";
			public int TechGroupId;
			public Guid TechGroupGuid;
			/// <summary>
			/// Tech.Equals compares TechId, so Contains and Remove on this list match members by id
			/// rather than by reference.
			/// </summary>
			public List<RESTData.Tech> Members = new List<Tech>();
			public bool UsedInTriplet;
			/// <summary>
			/// Two TechGroup instances with TechGroupId 7 are equal even if their names and members
			/// differ. Any other object, including null, falls to reference equality and compares
			/// unequal. GetHashCode returns the same id, so changing it after the group is put in a
			/// HashSet or used as a dictionary key breaks lookups.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj is TechGroup)
					return TechGroupId == ((TechGroup)obj).TechGroupId;
				else
					return base.Equals(obj);
			}
			public override int GetHashCode()
			{
				return TechGroupId;
			}
		}

		public class DomainGroup
		{
			public string Name = "";
			public int DomainGroupId;
			public Guid DomainGroupGuid;
			public List<RESTData.Domain> Members = new List<Domain>();
			/// <summary>
			/// Stored separately from Members.Count and not kept in sync here, so it can hold a
			/// count while Members is empty.
			/// </summary>
			public int MembersCount;
			public bool UsedInTriplet;
			/// <summary>
			/// Same id-only equality as TechGroup, keyed on DomainGroupId.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj is DomainGroup)
					return DomainGroupId == ((DomainGroup)obj).DomainGroupId;
				else
					return base.Equals(obj);
			}
			public override int GetHashCode()
			{
				return DomainGroupId;
			}
		}

		public class Right
		{
			public string
				ADGroupName = "",
				Description = "",
				AccountType = "";
			public List<string> Groups = new List<string>();
			public int RightId;
			/// <summary>
			/// Indexes AccountTypeDescriptions directly, with null looked up as "". Unlike
			/// Domain.AccountTypeDescription, it does no ContainsKey check and has no "Unknown"
			/// fallback.
			/// </summary>
			public string TypeDescription
			{
				get
				{
					return Consts.AccountType.AccountTypeDescriptions[AccountType ?? ""];
				}
			}
			public Guid RightGuid;
			/// <summary>
			/// Equal when RightId matches; ADGroupName, Groups and the other fields are ignored.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj is Right)
					return RightId == ((Right)obj).RightId;
				else
					return base.Equals(obj);
			}
			public override int GetHashCode()
			{
				return RightId;
			}
		}

		public class RightGroup
		{
			public string
				Name = "",
				Description = "";
			public List<RESTData.Right> Members = new List<Right>();
			public int RightGroupId;
			public Guid RightGroupGuid;
			public bool UsedInTriplet;
			/// <summary>
			/// Equal when RightGroupId matches, regardless of Members.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj is RightGroup)
					return RightGroupId == ((RightGroup)obj).RightGroupId;
				else
					return base.Equals(obj);
			}
			public override int GetHashCode()
			{
				return RightGroupId;
			}
		}

		public class Tech
		{
			public string
				Name = "",
				FirstName = "",
				LastName = "",
				Email = "",
				Phone = "",
				PublicKey = "",
				Status = "",
				UserNameAddon = "",
				TechClientVersion = "",
				TechClientMobileVersion = "";
			public List<string> ADGroups = new List<string>(),
				Groups = new List<string>();
			public bool ForcePasswordRotation;
			/// <summary>
			/// Holds a list of version and last-contact pairs alongside the single
			/// TechClientVersion string above. Nothing here relates the two.
			/// </summary>
			public List<RESTData.TechClientVersion> TechClientVersions = new List<TechClientVersion>();
			public int TechId;
			public DateTime LastUpdated;
			public Guid TechGuid;
			public bool AllowMFAReset;
			public List<RESTData.TechOption> TechOptions = new List<TechOption>();
			/// <summary>
			/// Equal when TechId matches; LastUpdated, TechGuid and the other fields play no part,
			/// and GetHashCode returns TechId to match.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj is Tech)
					return TechId == ((Tech)obj).TechId;
				else
					return base.Equals(obj);
			}
			public override int GetHashCode()
			{
				return TechId;
			}
		}

		public class TechOption
		{
			public string Name = "", Value = "", SetFrom = "";
			public DateTime CentralHostDateTime;
		}

		public class TechClientVersion
		{
			public string Version = "";
			public DateTime LastContact;
		}

		/// <summary>
		/// The Encrypted* fields carry text that is already encrypted; this class neither encrypts
		/// nor decrypts. AgentType starts as Consts.AgentType.Managed, and IsHidden is set to
		/// false, which is also its default.
		/// </summary>
		public class AccountInfo
		{
			public int AccountId, TechId;
			public Guid TechGuid, DomainGuid;
			public int DomainId;
			public bool
				LocalMachineAccount,
				Error,
				IsHidden = false,
				ForcePasswordRotationRequest,
				CanForcePasswordRotationRequest;
			public string
				TechName = "",
				DomainName = "",
				MachineName = "",
				FriendlyName = "",
				RmmName = "",
				EncryptedPassword = "",
				EncryptedUserName = "",
				EncryptedSecondFactor = "",
				AccountType = "",
				Status = "",
				AgentType = Consts.AgentType.Managed,
				AccountLeaf = "";
			public DateTime CreatedDateTime;
		}

		/// <summary>
		/// A subset of AccountInfo plus ArchivedDateTime. It has no AccountId, so an archived row
		/// cannot be matched back through this shape by account id.
		/// </summary>
		public class ArchiveAccountInfo
		{
			public int TechId;
			public Guid DomainGuid;
			public bool LocalMachineAccount, Error;
			public string
				DomainName = "",
				MachineName = "",
				FriendlyName = "",
				RmmName = "",
				EncryptedPassword = "",
				EncryptedUserName = "",
				EncryptedSecondFactor = "";
			public DateTime ArchivedDateTime, CreatedDateTime;
		}

		public class JITAccountRequestInfo
		{
			public int JITAccountRequestId;
			public Guid DomainGuid;
			public string Username = "";
			public DateTime EnableCentralHostDateTime, DisableCentralHostDateTime, CentralHostDateTime;
			/// <summary>
			/// True only when CentralHostDateTime lies strictly between the enable and disable
			/// times. For example, with enable 10:00 and disable 12:00, a central time of 11:00
			/// gives true, while exactly 10:00 or 12:00 gives false. All three times start at
			/// DateTime.MinValue, so an unfilled instance gives false.
			/// </summary>
			public bool Active
			{
				get
				{
					return EnableCentralHostDateTime < CentralHostDateTime && CentralHostDateTime < DisableCentralHostDateTime;
				}
			}
		}

		public class Domain
		{
			public int
				DomainId;
			public bool LocalMachineAccounts;
			public string FriendlyName = "";
			public string RmmName = "";
			public string Name = "";
			public Guid DomainGuid;
			public DateTime
				MachineDateTime,
				CentralHostDateTime;
			public string Status = "",
				MachineName = "",
				AccountType = "",
				AgentType = Consts.AgentType.Managed;
			public List<RESTData.Machine> Machines = new List<Machine>();
			public string Version = "";
			public int Hour24ToRun, MinuteToRun;
			public string OU = "";
			public string UserName = "";
			public bool CanForcePasswordRotation;
			public string DisplayName = "";
			public string AccountDescription = "";
			public string IPAddress = "";
			public string AccountLeaf = "";
			/// <summary>
			/// Has no initializer, so it is null until assigned.
			/// </summary>
			public RESTData.PasswordCriteria PasswordCriteria;
			/// <summary>
			/// Returns "Unknown" for a null AccountType or a key missing from the dictionary.
			/// Because null is excluded first, the ?? "" in the lookup never applies.
			/// </summary>
			public string AccountTypeDescription
			{
				get
				{
					if( AccountType != null && Consts.AccountType.AccountTypeDescriptions.ContainsKey(AccountType))
					return Consts.AccountType.AccountTypeDescriptions[AccountType ?? ""];
					return "Unknown";
				}
			}

			/// <summary>
			/// Same guard-then-lookup pattern as AccountTypeDescription, falling back to "Unknown".
			/// </summary>
			public string AgentTypeDescription
			{
				get
				{
					if(AgentType != null && Consts.AgentType.AgentTypeDescriptions.ContainsKey(AgentType))
						return Consts.AgentType.AgentTypeDescriptions[AgentType ?? ""];
					return "Unknown";
				}
			}

			public List<string> Groups = new List<string>();

			/// <summary>
			/// Unlike Groups, this list has no initializer, so it is null until assigned and must
			/// be checked before iterating.
			/// </summary>
			public List<RESTData.DomainOption> DomainOptions;

			public string PublicKey = "";

			/// <summary>
			/// The column order matches CSVUnescaped. Values are raw, so a comma in a name shifts
			/// later columns unless the caller escapes it. CentralHostDateTime.ToString() formats
			/// with the current culture.
			/// </summary>
			public static string CSVHeaders = "DateTime,Name,FriendlyName,RmmName,MachineName";
			public List<string> CSVUnescaped
			{
				get
				{
					return new List<string>()
					{
						CentralHostDateTime.ToString(),
						Name,
						FriendlyName,
						RmmName,
						MachineName
					};
				}
			}
			/// <summary>
			/// Equal when DomainId matches. This is what AccountsOnLeaf.Agent and
			/// DomainGroup.Members rely on for Contains and Remove.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj is Domain)
					return DomainId == ((Domain)obj).DomainId;
				else
					return base.Equals(obj);
			}
			public override int GetHashCode()
			{
				return DomainId;
			}

		}

		/// <summary>
		/// Each end of the link is carried both as a Guid and as an int id. Nothing here checks
		/// that the pairs refer to the same domain.
		/// </summary>
		public class DomainLink
		{
			public Guid FromDomainGuid, ToDomainGuid;
			public int FromDomainId, ToDomainId;
		}

		public class DomainCall
		{
			public int MinutesBetween;
			public string URL = "";
		}

		public class AzurePrimaryAgent
		{
			public int PrimaryAgentId;
			public string BaseCallURL = "";
			public string PublicKey = "";
		}

		public class DomainStatus
		{
			public DateTime MachineDateTime, CentralHostDateTime;
			public bool IsError;
			public string Status = "", IPAddress = "";
		}

		public class DomainOption
		{
			public DateTime MachineDateTime, CentralHostDateTime;
			public string Name = "", Value = "", IPAddress = "", SetFrom = "";
		}

		public class ActivityLogReport
		{
			public string Status = "",
				User = "",
				IPAddress = "",
				StatusType = "",
				HumanReadable = "";
			public DateTime CentralHostDateTime;
			/// <summary>
			/// The header order matches the list, with StatusType filling the Type column and
			/// CentralHostDateTime filling DateTime. HumanReadable and JSONParsed are not exported.
			/// </summary>
			public static string CSVHeaders = "Type,User,IPAddress,DateTime,Status";
			public List<string> CSVUnescaped
			{
				get
				{
					return new List<string>()
					{
						StatusType,
						User,
						IPAddress,
						CentralHostDateTime.ToString(),
						Status
					};
				}
			}
			/// <summary>
			/// Declared dynamic, so member access on it is bound at run time, and a missing member
			/// fails only when it is used.
			/// </summary>
			public dynamic JSONParsed;
		}

		public class Machine
		{
			public string
				MachineName = "",
				RmmName = "",
				FriendlyName = "";
			public List<string> Addresses = new List<string>();
		}

		public class Client
		{
			public string
				Status = "",
				Name = "",
				Company = "",
				UserNameAddon = "";
			public Guid ClientGuid;
			public int ActiveTechCount,
				ActiveDomainCount,
				DefinedRightsCount,
				GlobalPasswordCount;
		}

		/// <summary>
		/// Defaults are a length of 16 and 5 words, with symbols, numbers, upper case and lower
		/// case on, and similar characters and dashes off. This class does not choose which of
		/// Length or WordCount applies.
		/// </summary>
		public class PasswordCriteria
		{
			public int
				Length = 16,
				WordCount = 5;
			public bool
				IncludeSimilarCharacters,
				IncludeSymbols = true,
				IncludeNumbers = true,
				IncludeUpperCase = true,
				IncludeLowerCase = true,
				IncludeDashes;
			public string Style = "";
		}

		/// <summary>
		/// Links one domain group, one tech group and one right group. Equality uses only
		/// TechGroupRightGroupDomainGroupId. The three group references are null until assigned,
		/// and a null expiration means no expiration value is set.
		/// </summary>
		public class TechGroupRightGroupDomainGroup
		{
			public int TechGroupRightGroupDomainGroupId;
			public string Name = "",
				Description = "";
			public Guid TripletGuid;
			public RESTData.DomainGroup domaingroup;
			public RESTData.TechGroup techgroup;
			public RESTData.RightGroup rightgroup;
			public DateTime? expiration;
			public override bool Equals(object obj)
			{
				if (obj is TechGroupRightGroupDomainGroup)
					return TechGroupRightGroupDomainGroupId == ((TechGroupRightGroupDomainGroup)obj).TechGroupRightGroupDomainGroupId;
				else
					return base.Equals(obj);
			}
			public override int GetHashCode()
			{
				return TechGroupRightGroupDomainGroupId;
			}
		}

		/// <summary>
		/// Accounts is created with the leaf, so its three lists exist and start empty.
		/// </summary>
		public class AccountLeaf
		{
			public int AccountLeafId;
			public string Path = "";
			public AccountsOnLeaf Accounts = new AccountsOnLeaf();
		}

		/// <summary>
		/// Groups what sits at one leaf: Agent holds domains, while Tech and Vault hold credentials
		/// of the two password kinds.
		/// </summary>
		public class AccountsOnLeaf
		{
			public List<RESTData.Domain> Agent = new List<Domain>();
			public List<RESTData.TechPassword> Tech = new List<TechPassword>();
			public List<RESTData.VaultPassword> Vault = new List<VaultPassword>();
		}

		/// <summary>
		/// Parameters is a plain string. RepeatingUnit and RepeatingValue together carry the repeat
		/// interval, and nothing here validates either one.
		/// </summary>
		public class ScheduledReport
		{
			public int ScheduledReportId;
			public DateTime StartDateTimeUTC;
			public string Name = "",
				Format = "",
				Description = "",
				Parameters = "",
				RepeatingUnit = "",
				EmailAddress = "",
				Subject = "";
			public int RepeatingValue;
			public bool
				AttachReport,
				InlineReport;
		}

		public class ScheduledReportNoContactParameters
		{
			public int DaysAgoMin, DaysAgoMax;
		}

		public class ScheduledReportActivityLogParameters
		{
			public TimeSpan Start, End;
		}

		/// <summary>
		/// Carries paging numbers next to the lists of every entity kind. The lists start empty,
		/// not null.
		/// </summary>
		public class TechRightDomainReportOptions
		{
			public int StartOffset, EndOffset, TotalCount;
			public List<RESTData.Tech> Techs = new List<Tech>();
			public List<RESTData.Right> Rights = new List<Right>();
			public List<RESTData.Domain> Domains = new List<Domain>();
			public List<RESTData.TechGroup> TechGroups = new List<TechGroup>();
			public List<RESTData.RightGroup> RightGroups = new List<RightGroup>();
			public List<RESTData.DomainGroup> DomainGroups = new List<DomainGroup>();
			public List<RESTData.TechGroupRightGroupDomainGroup> TechGroupRightGroupDomainGroups = new List<TechGroupRightGroupDomainGroup>();
		}


		public class TechRightDomainReport
		{
			public string
				TechName = "",
				TechGroupName = "",
				DomainName = "",
				MachineName = "",
				DomainGroupName = "",
				RightName = "",
				RightGroupName = "",
				TechGroupRightGroupDomainGroupName = "",
				AgentType = Consts.AgentType.Managed;
			public int
				TechId,
				TechGroupId,
				DomainId,
				DomainGroupId,
				RightId,
				RightGroupId,
				TechGroupRightGroupDomainGroupId;
			public bool SetOnDomain;
			/// <summary>
			/// Eight headers map to eight values in order. The Agent column takes DomainName,
			/// AgentGroup takes DomainGroupName, and Triplet takes the triplet name. The ids,
			/// MachineName and SetOnDomain are not exported.
			/// </summary>
			public static string CSVHeaders = "Tech,TechGroup,Right,RightGroup,Agent,AgentGroup,Triplet,Type";
			public List<string> CSVUnescaped
			{
				get
				{
					return new List<string>()
					{
						TechName,
						TechGroupName,
						RightName,
						RightGroupName,
						DomainName,
						DomainGroupName,
						TechGroupRightGroupDomainGroupName,
						AgentType
					};
				}
			}
		}

		public class ActiveAccountsReport
		{
			public string TechName = "",
				DomainName = "",
				MachineName = "",
				AgentType = Consts.AgentType.Managed;
			public int
				TechId,
				DomainId;
			public DateTime CreatedDateTime;
			/// <summary>
			/// Four headers map to four values. Agent takes DomainName, and MachineName and the ids
			/// are left out.
			/// </summary>
			public static string CSVHeaders = "Tech,Agent,Create DateTime,Agent Type";
			public List<string> CSVUnescaped
			{
				get
				{
					return new List<string>()
					{
						TechName,
						DomainName,
						CreatedDateTime.ToString(),
						AgentType
					};
				}
			}
		}

		public class ManagementConsoleUser
		{
			public Guid ClientGuid;
			public string Email = "",
				AuthenticationMethod = "",
				BaseAddress = "";
		}

		public class HostInfo
		{
			public string Host = "";
		}

		public class SignedRandomData
		{
			public string
				DataToSign = "",
				string_data = "";
			public int int_data;
			public DateTime
				CreatedDateTime,
				datetime_data;
		}

		public class APIKey
		{
			public int APIKeyId;
			public string
				Key = "";
			public string SourceAddress = "";
		}

		/// <summary>
		/// AccountLeaf here is a string, while VaultPassword carries both a string and an
		/// AccountLeafId.
		/// </summary>
		public class TechPassword
		{
			public int TechPasswordId;
			public Guid TechPasswordGuid;
			public string
				Name = "",
				Site = "",
				Description = "",
				EncryptedPassword = "",
				EncryptedUserName = "",
				EncryptedSecondFactor = "",
				AccountLeaf = "";
			public DateTime CreatedDateTime;
		}
		public class TechPasswordArchive
		{
			public int TechPasswordId;
			public string
				Name = "",
				Site = "",
				Description = "",
				EncryptedPassword = "",
				EncryptedUserName = "",
				EncryptedSecondFactor = "";
			public DateTime CreatedDateTime, ArchivedDateTime;
		}

		/// <summary>
		/// The matching Answer shape carries the same TechKeyHoldingId, with TechChallenge in place
		/// of EncryptedTechChallenge.
		/// </summary>
		public class TechKeyHolding
		{
			public int TechKeyHoldingId;
			public string EncryptedTechChallenge = "";
		}

		public class TechKeyAnswer
		{
			public int TechKeyHoldingId;
			public string TechChallenge = "";
		}

		public class VaultShareRequest
		{
			public int VaultShareRequestId;
			public int ShareToTechId, ToShareTechId, VaultId;
			public string ShareByManagerEmail = "";
			public DateTime ShareRequestDateTime;
		}
		/// <summary>
		/// Request, Tech and Vault are null until assigned, while Credentials starts as an empty
		/// list.
		/// </summary>
		public class VaultShareRequestMessage
		{
			public RESTData.VaultShareRequest Request;
			public RESTData.Tech Tech;
			public RESTData.Vault Vault;
			public List<RESTData.VaultPassword> Credentials = new List<VaultPassword>();
		}

		public class VaultPassword
		{
			public int VaultPasswordId, VaultId;
			public Guid
				VaultPasswordGuid, VaultGuid;
			public string
				VaultName = "",
				Name = "",
				Site = "",
				Description = "",
				EncryptedPassword = "",
				EncryptedUserName = "",
				EncryptedSecondFactor = "",
				AccountLeaf = "";
			public int AccountLeafId;
			public DateTime CreatedDateTime;
		}

		/// <summary>
		/// Uses auto-properties rather than fields. Headers lists seven names in the same order as
		/// the properties, but its last entry "AccountLeaf" corresponds to the AccountLeafPath
		/// property. Headers is readonly only as a reference, so its elements can still be
		/// reassigned.
		/// </summary>
		public class VaultCredentialCSVItem
		{
			public string Name { get; set; } = "";
			public string Site { get; set; } = "";
			public string Description { get; set; } = "";
			public string UserName { get; set; } = "";
			public string Password { get; set; } = "";
			public string SecondFactor { get; set; } = "";
			public string AccountLeafPath { get; set; } = "";
			public static readonly string[] Headers = new string[]{"Name", "Site", "Description", "UserName", "Password", "SecondFactor", "AccountLeaf"};
		}

		public class VaultPasswordArchive
		{
			public int VaultPasswordId, VaultId;
			public string
				Name = "",
				Site = "",
				Description = "",
				EncryptedPassword = "",
				EncryptedUserName = "",
				EncryptedSecondFactor = "",
				AccountLeafPath = "";
			public DateTime CreatedDateTime, ArchivedDateTime;
		}

		/// <summary>
		/// The vault and tech challenges travel together under one holding id, and
		/// VaultPasswordAnswer reuses that id with the non-encrypted names.
		/// </summary>
		public class VaultPasswordHolding
		{
			public int VaultPasswordHoldingId;
			public string EncryptedVaultChallenge = "",
				EncryptedTechChallenge = "";
		}

		public class VaultPasswordAnswer
		{
			public int VaultPasswordHoldingId;
			public string VaultChallenge = "",
				TechChallenge = "";
		}

		/// <summary>
		/// Carries the vault's public key in the clear and its private key only in encrypted form.
		/// VaultAccess is a free string.
		/// </summary>
		public class Vault
		{
			public int VaultId, InitialTechId;
			public string
				Name = "",
				Description = "",
				PublicKey = "",
				EncryptedPrivateKey = "",
				VaultAccess = "";
			public Guid VaultGuid;
		}

		public class VaultShareKey
		{
			public int VaultId, TechId, ShareByTechId;
			public string EncryptedVaultKey = "",
				TechPublicKey = "";
			public DateTime SharedDateTime;
		}
		/// <summary>
		/// Follows the same holding and answer pairing as VaultPasswordHolding, keyed by
		/// VaultShareKeyHoldingId.
		/// </summary>
		public class VaultShareKeyHolding
		{
			public int VaultShareKeyHoldingId;
			public string EncryptedVaultChallenge = "",
				EncryptedTechChallenge = "";
		}

		public class VaultShareKeyAnswer
		{
			public int VaultShareKeyHoldingId;
			public string VaultChallenge = "",
				TechChallenge = "";
		}

		public class VaultAccess
		{
			public int TechId, VaultId;
			public string TechVaultAccess = "";
		}

		public class VaultAgent
		{
			public int VaultAgentId, VaultId;
			public string Name = "",
				PublicKey = "";
			public Guid VaultAgentGuid;
		}

		public class Branding
		{
			public string
				CompanyName = "",
				Icon = "",
				Banner = "";
		}
		public class ReleaseInformation
		{
			public int MajorVersion,
				MinorVersion,
				UpdatePercent;
			public string Product = "",
				Version = "",
				Platform = "",
				DownloadURL = "",
				DownloadHash = "",
				InformationURL = "";
			/// <summary>
			/// Set to DateTime.MinValue, the same as the default, so an unset release date reads as
			/// the minimum value.
			/// </summary>
			public DateTime ReleaseDateTime = DateTime.MinValue;
			public string BuildHash = "",
				Stability = "";
		}

		public class MobileShareRequest
		{
			public Guid ClientGuid;
			public string Name = "",
				Host = "";
			/// <summary>
			/// DateTime.Now is taken in local time when the object is constructed. ConfirmationData
			/// stays Guid.Empty until set.
			/// </summary>
			public DateTime When = DateTime.Now;
			public Guid ConfirmationData = Guid.Empty;
			public string MobilePublicKey = "";
		}
		public class MobileShareResponse
		{
			public Guid ClientGuid;
			public string Name = "",
				UserData = "";
		}

		public class MobileShareRequestKey
		{
			public Guid ClientGuid;
			public string Name = "",
				Host = "",
				MobileShareKey = "";
		}

		/// <summary>
		/// The timing fields are doubles in milliseconds and TotalCallCount is a long. Nothing here
		/// updates them together.
		/// </summary>
		public class CallData
		{
			public double
				TotalCallTimeMs,
				MinCallTimeMs,
				MaxCallTimeMs;
			public long TotalCallCount;
			/// <summary>
			/// Defaults to the full current local time, minutes and seconds included, because
			/// nothing here truncates it to the hour.
			/// </summary>
			public DateTime CallDateTimeHour = DateTime.Now;
			public string MethodControllerAction = "";
		}

		public class ForcePasswordRotation
		{
			public int TechId, DomainId;
			/// <summary>
			/// DateTime.MinValue marks a request whose creation time has not been set.
			/// </summary>
			public DateTime CreatedDateTime = DateTime.MinValue;
		}

		public class OneTimeShare
		{
			public string LocalEncryptedUserName = "",
				LocalEncryptedPassword = "",
				LocalEncryptedSecondFactor = "",
				ShareToUserName = "",
				CredentialName = "",
				CredentialType = "";
			/// <summary>
			/// Guid.Empty until a credential is assigned. The Local* fields carry text that is
			/// already encrypted, like the other Encrypted* fields.
			/// </summary>
			public Guid CredentialGuid = Guid.Empty;
			public string Description = "";
		}
	}
}
