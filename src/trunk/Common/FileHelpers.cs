using System.IO;

namespace ZalvaZo.Common
{
	public static class FileHelpers
	{
		public static void EnsureDirectory(string dirPath)
		{
			if (!Directory.Exists(dirPath))
				Directory.CreateDirectory(dirPath);
		}

		public static void WriteFileContent(string filePath, byte[] content)
		{
			File.WriteAllBytes(filePath, content);
		}
	}
}
