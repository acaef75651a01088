using System;
using System.IO;

namespace ZalvaZo.Cloud.Tests
{
	public static class Sample
	{
		/// <summary>
		/// Copies the sample projects into a new temp folder, the sample project landing in Acme/Gym
		/// </summary>
		public static string Copy()
		{
			string sampleDirPath = Path.Combine(AppContext.BaseDirectory, "Projects");
			string dirPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			foreach (string filePath in Directory.GetFiles(sampleDirPath, "*", SearchOption.AllDirectories))
			{
				string copyPath = Path.Combine(dirPath, Path.GetRelativePath(sampleDirPath, filePath));
				Directory.CreateDirectory(Path.GetDirectoryName(copyPath));
				File.Copy(filePath, copyPath);
			}
			return dirPath;
		}
	}
}
