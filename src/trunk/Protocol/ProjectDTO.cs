using System;
using System.Collections.Generic;

namespace ZalvaZo.Cloud.Protocol
{
	public class ProjectDTO
	{
		public string Name { get; set; }

		public string CustomerName { get; set; }

		// null when the server has nothing newer than the client's copy
		public ProjectContentDTO Content { get; set; }
	}

	public class ProjectContentDTO
	{
		public DateTime LastModified { get; set; }

		public byte[] ManifestContent { get; set; }

		public List<CardDTO> Cards { get; set; }
	}

	public class CardDTO
	{
		// the ID of the card type that uses the card
		public string CardType { get; set; }

		public string FileName { get; set; }

		public byte[] FileContent { get; set; }

		public byte[] SettingsFileContent { get; set; }
	}
}
