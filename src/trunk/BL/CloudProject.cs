/*
 * Represents one stored project: a directory holding manifest.xml, .cdp card files, optional
 * per-card .xml settings and an images folder. A project either starts as a stub holding only its
 * ID, with no manifest and Exists false, or is opened from a directory with its manifest, which
 * fills the card list. Update writes ProjectDTO content to disk through Save, which asks
 * ProjectStore for a directory, writes the manifest, reloads and validates it, and rebuilds the
 * cards. The remaining members are lookups over the manifest's fields, card types and reports;
 * paths built from incoming file names are checked to stay inside their base directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalvaZo.Cloud.Protocol;
using ZalvaZo.Common;
using ZalvaZo.Common.Logging;
using System.IO;
using System.Reflection;

namespace ZalvaZo.Cloud.BL
{
	public class CloudProject
	{
		private ProjectStore store;
		private int id;
		private ProjectManifestXml manifest;
		private string projectDirPath;
		private List<CloudCard> cards;

		/// <summary>
		/// Stub for a project not yet on disk: Exists is false and LastModified is
		/// DateTime.MinValue. Manifest, FilePath and the lookups that read the manifest throw until
		/// Update saves content.
		/// </summary>
		internal CloudProject(ProjectStore store, int projectId)
		{
			this.store = store;
			this.id = projectId;
			this.manifest = null;
			this.projectDirPath = null;
			this.cards = null;
		}

		/// <summary>
		/// Opened from a directory with an already loaded manifest; the card list is built at once
		/// from manifest.Cards.
		/// </summary>
		internal CloudProject(ProjectStore store, int projectId, string projectDirPath, ProjectManifestXml manifest)
		{
			this.store = store;
			this.id = projectId;
			this.manifest = manifest;
			this.projectDirPath = projectDirPath;
			this.cards = null;
			LoadCards();
		}

		public int ID
		{
			get { return id; }
		}

		public bool Exists
		{
			get { return manifest != null; }
		}

		public string DirPath
		{
			get { return projectDirPath; }
		}

		public string FilePath
		{
			get { return Path.Combine(projectDirPath, manifest.FileName); }
		}

		public string ManifestFilePath
		{
			get { return Path.Combine(projectDirPath, "manifest.xml"); }
		}

		/// <summary>
		/// The local manifest file's last write time, which Update compares with the content's
		/// timestamp. A stub without a directory reports DateTime.MinValue, so any content counts
		/// as newer.
		/// </summary>
		public DateTime LastModified
		{
			get
			{
				if (projectDirPath == null)
					return DateTime.MinValue;
				return store.GetManifestLastModifiedDate(projectDirPath);
			}
		}

		/// <summary>
		/// Writes the member's image bytes under the images directory and does nothing when
		/// imageContent is null. The containment check runs before the directory is created, so a
		/// rejected name creates nothing.
		/// </summary>
		public void UpdateImage(string cardType, MemberDTO memberDTO)
		{
			if (memberDTO.imageContent == null)
				return; // no image to store

			string imagePath = Path.Combine(ImagesDirPath, memberDTO.imageFileName);
			EnsureInsideDirectory(ImagesDirPath, imagePath);
			FileHelpers.EnsureDirectory(ImagesDirPath);

			FileHelpers.WriteFileContent(imagePath, memberDTO.imageContent);
		}

		/// <summary>
		/// Content is saved when the project has no manifest yet or the local manifest is older
		/// than the content's LastModified. For example, a manifest written at 10:00 and content
		/// stamped 10:05 is saved, but content stamped 09:55 is ignored. Null content on an
		/// existing project does nothing.
		/// </summary>
		public void Update(ProjectDTO dto)
		{
			if (manifest == null && dto.Content == null)
				throw new Exception("Cannot update newly created project with empty content");

			if (dto.Content != null && (manifest == null || LastModified < dto.Content.LastModified))
				Save(dto);
		}

		/// <summary>
		/// The directory is resolved only on the first save, from the DTO's customer and project
		/// names. The manifest is written as raw content and then reloaded, so the in-memory copy
		/// is the validated one; a validation failure throws after manifest.xml has been written.
		/// The card list is replaced, not merged.
		/// </summary>
		private void Save(ProjectDTO projectDTO)
		{
			if (projectDirPath == null)
				projectDirPath = store.GetProjectDirPath(projectDTO);

			FileHelpers.EnsureDirectory(projectDirPath);
			FileHelpers.WriteFileContent(ManifestFilePath, projectDTO.Content.ManifestContent);
			manifest = store.LoadManifest(projectDirPath);

			cards = new List<CloudCard>();
			foreach (var cardDTO in projectDTO.Content.Cards)
			{
				string cardPath = Path.Combine(projectDirPath, cardDTO.FileName);
				// File names come from the DTO, so each one must resolve inside the project
				// directory before it is written.
				EnsureInsideDirectory(projectDirPath, cardPath);

				// The card name is the file name without its extension, so "front.cdp" gives
				// "front", which is the name GetCardByID matches against a CDPID.
				var cloudCard = new CloudCard(Path.GetFileNameWithoutExtension(cardDTO.FileName), cardPath);
				cards.Add(cloudCard);

				FileHelpers.WriteFileContent(cardPath, cardDTO.FileContent);

				// card settings file
				if (cardDTO.SettingsFileContent != null)
				{
					// The settings file shares the card's base name with an .xml extension, so
					// front.cdp gets front.xml.
					string cardSettingsPath = Path.Combine(projectDirPath, Path.GetFileNameWithoutExtension(cardDTO.FileName) + ".xml");
					EnsureInsideDirectory(projectDirPath, cardSettingsPath);
					FileHelpers.WriteFileContent(cardSettingsPath, cardDTO.SettingsFileContent);
				}
			}
		}

		/// <summary>
		/// Both paths are made absolute, and the base gets exactly one trailing separator before a
		/// case-insensitive prefix test. With base C:\Data\P, the path C:\Data\P2\x is rejected and
		/// C:\Data\P\x is accepted; an empty base means the current directory.
		/// </summary>
		private static void EnsureInsideDirectory(string baseDirPath, string path)
		{
			string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirPath) ? "." : baseDirPath)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(path);
			if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
				throw new Exception("Path " + path + " is outside of directory " + baseDirPath);
		}

		/// <summary>
		/// Goes through Manifest, so it throws on a stub; the "Member." prefix match is
		/// case-sensitive.
		/// </summary>
		public IEnumerable<ProjectFieldXml> GetMemberFields()
		{
			return Manifest.Fields.Where(f => f.Source.StartsWith("Member."));
		}

		/// <summary>
		/// Logs the ID, directory, images directory and card names at debug level; reading
		/// ImagesDirPath requires a manifest.
		/// </summary>
		public void Dump()
		{
			ILogger logger = DIContainer.Instance.Resolve<ILogger>();
			logger.Debug("Project: " + this.id);
			logger.Debug("    ProjectDirPath: " + this.projectDirPath);
			logger.Debug("    ImagesDirPath: " + this.ImagesDirPath);
			logger.Debug("    Cards");
			foreach (var card in cards)
				logger.Debug("        " + card.Name);
		}

		/// <summary>
		/// Each manifest Cards entry is a base name; the card path is that name plus .cdp in the
		/// project directory.
		/// </summary>
		private void LoadCards()
		{
			// enumerate all .cdp files
			var list = new List<CloudCard>();
			foreach (var cdpId in manifest.Cards)
			{
				string cdpPath = Path.Combine(projectDirPath, cdpId + ".cdp");
				var cloudCard = new CloudCard(cdpId, cdpPath);
				list.Add(cloudCard);
			}
			cards = list;
		}

		/// <summary>
		/// SingleOrDefault throws if two card types share the ID; an unknown ID throws with the
		/// card type in the message.
		/// </summary>
		public CardTypeXml GetCardTypeXml(string cardType)
		{
			CardTypeXml cardTypeXml = Manifest.CardTypes.Where(ct => ct.ID == cardType).SingleOrDefault();
			if (cardTypeXml == null)
				throw new Exception("CardType: " + cardType + " was not found");
			return cardTypeXml;
		}

		/// <summary>
		/// Resolves a card type ID to its card in three steps. The card type gives the CDPID, that
		/// CDPID must be listed in manifest.Cards ignoring case, and the card list entry with that
		/// name, also ignoring case, is returned.
		/// </summary>
		public CloudCard GetCardByID(string cardId)
		{
			if(Exists == false)
				throw new Exception("Project does not exist");

			var ct = manifest.CardTypes.Where(c => c.ID == cardId).SingleOrDefault();
			if (ct == null)
				throw new Exception("Card " + cardId + " is not part of project " + id);

			var cdpId = ct.CDPID;
			if (string.IsNullOrEmpty(cdpId))
				throw new Exception("CDPID is missing");

			if (manifest.Cards.Contains(cdpId, StringComparer.InvariantCultureIgnoreCase) == false)
				throw new Exception("Card " + cdpId + " is not part of project " + id);

			var card = cards.Where(c => string.Compare(c.Name, cdpId, true) == 0).SingleOrDefault();

			if (card == null)
				throw new Exception("CardProject: " + cdpId + " was not found");

			return card;
		}

		/// <summary>
		/// Reverse of GetCardByID's first step; here the CDPID match is exact and case-sensitive.
		/// </summary>
		public string GetCardIDByCDPID(string cdpId)
		{
			if(Exists == false)
				throw new Exception("Project does not exist");

			var ct = manifest.CardTypes.Where(c => c.CDPID == cdpId).SingleOrDefault();
			if (ct == null)
				throw new Exception("Card with CDPID " + cdpId + " is not part of project " + id);

			var cardId = ct.ID;
			if (string.IsNullOrEmpty(cardId))
				throw new Exception("ID is missing");

			return cardId;
		}

		/// <summary>
		/// A source path must contain exactly one dot: "Member.FirstName" gives entity Member and
		/// column FirstName, while "Name" or "A.B.C" throws.
		/// </summary>
		public static SourceColumnPath ParseSourceColumnPath(string path)
		{
			var split = path.Split('.');
			if (split.Length != 2)
				throw new Exception("Invalid field source path: " + path);
			return new SourceColumnPath { Path = path, EntityName = split[0], ColumnName = split[1] };
		}

		/// <summary>
		/// Matches the whole source path ignoring case; returns null when no field matches.
		/// </summary>
		public ProjectFieldXml FindFieldBySourceColumn(string sourceColumn)
		{
			return this.Manifest.Fields.Where(f => String.Compare(f.Source, sourceColumn, true) == 0).SingleOrDefault();
		}

		/// <summary>
		/// No match returns null, but more than one match throws, so HasColumn and GetField can
		/// throw as well.
		/// </summary>
		public ProjectFieldXml FindField(string entityType, string columnName)
		{
			ProjectFieldXml[] fields = FindFields(entityType, columnName);
			if (fields.Length == 0)
				return null;

			if (fields.Length > 1)
				throw new Exception("Too many fields found matching entityType=" + entityType + ", columnName=" + columnName);

			return fields[0];
		}

		/// <summary>
		/// A null entityType or columnName matches anything; non-null parts compare
		/// case-sensitively. Every field's Source is parsed, so one malformed source throws
		/// whatever the filter is. A null Fields array yields an empty result.
		/// </summary>
		public ProjectFieldXml[] FindFields(string entityType, string columnName)
		{
			var result = new List<ProjectFieldXml>();
			if (manifest.Fields != null)
			{
				foreach (var field in manifest.Fields)
				{
					var path = ParseSourceColumnPath(field.Source);
					if ((entityType == null || path.EntityName == entityType) &&
						(columnName == null || path.ColumnName == columnName))
					{
						result.Add(field);
					}
				}
			}
			return result.ToArray();
		}

		/// <summary>
		/// Returns a new array copied from the manifest's report list.
		/// </summary>
		public ReportXml[] GetReports()
		{
			return manifest.Reports.ToArray();
		}

		/// <summary>
		/// Returns the first report whose name matches ignoring case; if none matches, it throws.
		/// </summary>
		public ReportXml GetReportByName(string name)
		{
			foreach (var report in manifest.Reports)
			{
				if (String.Compare(report.Name, name, true) == 0)
					return report;
			}
			throw new Exception("Report with name: " + name + " was not found");
		}

		public bool HasColumn(string entityType, string columnName)
		{
			return FindField(entityType, columnName) != null;
		}

		public ProjectFieldXml GetField(string entityType, string columnName)
		{
			var field = FindField(entityType, columnName);
			if (field == null)
				throw new Exception("Column: " + entityType + "." + columnName + " was not found");
			return field;
		}

		/// <summary>
		/// GetField throws when the column is absent; each allowed value becomes a key/value pair,
		/// produced lazily on enumeration.
		/// </summary>
		public IEnumerable<KeyValuePair<string, string>> GetColumnAllowedValues(string entityType, string columnName)
		{
			var field = GetField(entityType, columnName);
			return field.AllowedValues.Select(v => new KeyValuePair<string, string>(v.Key, v.Value));
		}

		/// <summary>
		/// Builds a dictionary keyed by each mapped field's Target by treating Source as two public
		/// instance property names on obj, ignoring case. Source "Member.FirstName" reads obj's
		/// Member property, then that value's FirstName. A null intermediate value skips the field,
		/// and a missing property throws. Fields with a null Target are skipped. For manifests
		/// loaded through ProjectStore.LoadManifest, the unique-target rule keeps Add from meeting
		/// a duplicate key.
		/// </summary>
		public Dictionary<string, object> MapMember(PrintDetailsDTO obj)
		{
			if (obj == null)
				return null;

			var result = new Dictionary<string, object>();

			foreach (var mapField in manifest.Fields)
			{
				if (mapField.Target == null)
					continue; // no mapping for this field

				object o = obj;
				var path = ParseSourceColumnPath(mapField.Source);
				var propInfo = o.GetType().GetProperty(path.EntityName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
				if (propInfo == null)
					throw new Exception("Invalid column mapping : " + mapField.Source);
				o = propInfo.GetValue(o, new object[0]);

				if (o == null)
					continue; // no value

				propInfo = o.GetType().GetProperty(path.ColumnName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
				if (propInfo == null)
					throw new Exception("Invalid column mapping : " + mapField.Source);
				o = propInfo.GetValue(o, new object[0]);

				result.Add(mapField.Target, o);
			}

			return result;
		}

		/// <summary>
		/// Throws on a stub with a clear message; members that use this property rather than the
		/// field report that message.
		/// </summary>
		public ProjectManifestXml Manifest
		{
			get
			{
				if(manifest == null)
					throw new Exception("Project has no manifest");
				return manifest;
			}
		}

		/// <summary>
		/// Returns the Target of the first field whose Source matches exactly and case-sensitively;
		/// that Target can be null for an unmapped field.
		/// </summary>
		public string GetTargetColumnName(string sourceColumnName)
		{
			foreach (var field in manifest.Fields)
			{
				if (field.Source == sourceColumnName)
					return field.Target;
			}
			throw new Exception("Column mapping for source column: " + sourceColumnName + " was not found");
		}

		/// <summary>
		/// A rooted manifest path is used as is; a relative one is resolved against the project
		/// directory. For example, directory C:\P\Cust\Proj with "..\images" gives
		/// C:\P\Cust\images.
		/// </summary>
		public string ImagesDirPath
		{
			get
			{
				string path = Manifest.ImagesDirPath;
				if(!Path.IsPathRooted(path))
					path = Path.GetFullPath(Path.Combine(projectDirPath, path));
				return path;
			}
		}

		/// <summary>
		/// Returns expiration date based on IssuedDate and manifest expiration period.
		/// </summary>
		public DateTime CalcExpirationDate(string cardType, DateTime issuedDate)
		{
			CardTypeXml cardTypeXml = Manifest.CardTypes.Where(ct => ct.ID == cardType).SingleOrDefault();
			if (cardTypeXml == null)
				throw new Exception("CardType: " + cardType + " was not found");
			
			DateSpan period = null;
			
			// The card type's own period takes precedence and the manifest-wide period is the
			// fallback; with neither set, the call throws.
			if (string.IsNullOrEmpty(cardTypeXml.ExpirationPeriod) == false)
			{
				period = DateSpan.Parse(cardTypeXml.ExpirationPeriod);
			}
			else if(string.IsNullOrEmpty(Manifest.ExpirationPeriod) == false)
			{
				period = DateSpan.Parse(Manifest.ExpirationPeriod);
			}
			else
			{
				throw new Exception("Failed to calculate expiration date for cardType: " + cardType);
			}

			return issuedDate.Add(period);
		}

		/// <summary>
		/// Joins the file name with the resolved images directory, the same directory UpdateImage
		/// writes to.
		/// </summary>
		public string ResolveImagePath(string imageFileName)
		{
			return Path.Combine(ImagesDirPath, imageFileName);
		}

		/// <summary>
		/// Reads the field directly; a null AutoCardType counts as false.
		/// </summary>
		public bool AutoCardType
		{
			get { return manifest.AutoCardType ?? false; }
		}

	}

	/// <summary>
	/// Result of ParseSourceColumnPath: the original path and its two dot-separated parts.
	/// </summary>
	public class SourceColumnPath
	{
		public string Path { get; set; }
		public string EntityName { get; set; }
		public string ColumnName { get; set; }
	}
}
