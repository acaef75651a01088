/*
 * Holds one card's name and file path, both set at construction; CloudProject creates these when
 * it loads a manifest or saves content.
 */
using ZalvaZo.Cloud.Protocol;
using ZalvaZo.Common;
using ZalvaZo.Common.Logging;

namespace ZalvaZo.Cloud.BL
{
	public class CloudCard
	{
		private string name;
		private string filePath;

		public CloudCard(string name, string filePath)
		{
			this.name = name;
			this.filePath = filePath;
		}

		public string Name
		{
			get { return name; }
		}

		public string FilePath
		{
			get { return filePath; }
		}
	}
}
