/*
 * Defines the object model that XmlSerializer reads from and writes to manifest.xml. The XmlType
 * names set the element names of array and list items, so each entry of Fields is a ProjectField
 * element. Only public read-write properties take part, and the nullable booleans stay null when
 * their element is absent.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ZalvaZo.Cloud.BL
{
	[XmlType(TypeName="ProjectManifest")]
	public class ProjectManifestXml
	{
		/// <summary>
		/// Compared with the requested ID when ProjectStore scans stored projects.
		/// </summary>
		public int ProjectID { get; set; }

		public string ProjectName { get; set; }

		public int CustomerID { get; set; }

		public string CustomerName { get; set; }

		/// <summary>
		/// File name inside the project directory, which CloudProject.FilePath combines with that
		/// directory.
		/// </summary>
		public string FileName { get; set; }

		public bool? AutoCardType { get; set; }

		/// <summary>
		/// Base names of the card files; CloudProject adds .cdp to each, and GetCardByID requires a
		/// card type's CDPID to appear here.
		/// </summary>
		public List<string> Cards { get; set; }

		/// <summary>
		/// Either rooted or relative to the project directory.
		/// </summary>
		public string ImagesDirPath { get; set; }

		/// <summary>
		/// Each Source is "Entity.Column" with exactly one dot, and sources are unique. A non-null
		/// Target must also be unique and names the key MapMember writes.
		/// </summary>
		public ProjectFieldXml[] Fields { get; set; }

		public FieldMappingXml[] CardFields { get; set; }
		
		public bool HasCardType { get; set; }
		
		public CardTypeXml[] CardTypes { get; set; }

		public string HasBackPanel { get; set; }

		public List<ReportXml> Reports { get; set; }

		/// <summary>
		/// Fallback used when a card type has no ExpirationPeriod of its own.
		/// </summary>
		public string ExpirationPeriod { get; set; }

		public string ExportDateFormat { get; set; }
	}

	[XmlType(TypeName = "CardType")]
	public class CardTypeXml
	{
		/// <summary>
		/// ID is what callers pass as the card type; CDPID links it to an entry of the manifest's
		/// Cards.
		/// </summary>
		public string ID { get; set; }

		public string CDPID { get; set; }

		public string Name { get; set; }

		public string ExpirationPeriod { get; set; }

		public string CardNumberPrefix { get; set; }
	}

	[XmlType(TypeName = "DbConfig")]
	public class DbConfigXml
	{
		public List<ProjectFieldXml> Mapping { get; set; }
	}

	[XmlType(TypeName="ProjectField")]
	public class ProjectFieldXml
	{
		public string Source { get; set; }
		public string Target { get; set; }
		/// <summary>
		/// GetColumnAllowedValues returns these as key/value pairs.
		/// </summary>
		public List<ProjectFieldAllowedValueXml> AllowedValues { get; set; }
		public bool Required { get; set; }
		public int Index { get; set; }
		public bool Searchable { get; set; }
		public string Title { get; set; }
		public string FieldType { get; set; }

		public bool? ExcludeFromImport { get; set; }

		public ConvertIfXml[] Convert { get; set; }

		public string ConvertErrorMessage { get; set; }
	}

	[XmlType(TypeName="ConvertIf")]
	public class ConvertIfXml
	{
		public string Source { get; set; }
		public string Target { get; set; }
	}

	[XmlType(TypeName="FieldMapping")]
	public class FieldMappingXml
	{
		public string Name { get; set; }
		public ProjectFieldXml[] Fields { get; set; }
	}

	[XmlType(TypeName = "FieldAllowedValue")]
	public class ProjectFieldAllowedValueXml
	{
		public string Key { get; set; }
		public string Value { get; set; }
	}

	[XmlType(TypeName="Report")]
	public class ReportXml
	{
		public string Name { get; set; }

		public string Title { get; set; }

		public string Description { get; set; }

		public string ProcedureName { get; set; }

		public FieldXml[] Fields { get; set; }

		public ParameterXml[] Parameters { get; set; }

		public string DownloadFileName { get; set; }

		public string ExportType { get; set; }

		public bool? ExportOnly { get; set; }

		public bool? ExportImages { get; set; }

		public string Roles { get; set; }
	}

	[XmlType(TypeName = "Field")]
	public class FieldXml
	{
		public string Name { get; set; }
		public string Title { get; set; }
		public string Format { get; set; }

		public string ExportFieldName { get; set; }

		public string ExportValue { get; set; }
	}

	[XmlType(TypeName = "Parameter")]
	public class ParameterXml
	{
		public string Name { get; set; }

		public string Value { get; set; }
	}
}
