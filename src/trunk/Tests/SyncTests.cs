using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;
using ZalvaZo.Cloud.BackEnd;
using ZalvaZo.Cloud.BL;
using ZalvaZo.Cloud.Stubs;
using ZalvaZo.Common;

namespace ZalvaZo.Cloud.Tests
{
	[Collection("Store")]
	public class SyncTests : IDisposable
	{
		private string storeDirPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private string serverDirPath = Sample.Copy();
		private string url = FreeUrl();
		private CloudWebServer server;

		public SyncTests()
		{
			Environment.SetEnvironmentVariable("PROJECTS_STORE_ROOT_DIRPATH", storeDirPath);
			server = new CloudWebServer(serverDirPath, url, "secret");
			server.Start();
		}

		public void Dispose()
		{
			server.Stop();
			Directory.Delete(storeDirPath, true);
			Directory.Delete(serverDirPath, true);
		}

		public static string FreeUrl()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return "http://127.0.0.1:" + port + "/";
		}

		[Fact]
		public void SyncsProjectFromServer()
		{
			Assert.Equal(1, Program.Main(new[] { url, "secret" }));
			Assert.Equal(0, Program.Main(new[] { url, "secret", "7" }));
			string dirPath = Path.Combine(storeDirPath, "Acme", "Gym");
			string serverManifestPath = Path.Combine(serverDirPath, "Acme", "Gym", "manifest.xml");
			foreach (string fileName in new[] { "manifest.xml", "front.cdp", "back.cdp", "front.xml" })
				Assert.Equal(File.ReadAllBytes(Path.Combine(serverDirPath, "Acme", "Gym", fileName)), File.ReadAllBytes(Path.Combine(dirPath, fileName)));
			Assert.False(File.Exists(Path.Combine(dirPath, "back.xml")));

			string manifestPath = Path.Combine(dirPath, "manifest.xml");
			DateTime stored = File.GetLastWriteTime(manifestPath);
			IProjectStore store = DIContainer.Instance.Resolve<IProjectStore>();
			CloudProject project = store.OpenProjectFromServer(url, "secret", 7);
			Assert.Equal(stored, File.GetLastWriteTime(manifestPath));
			Assert.Equal(Path.Combine(dirPath, "back.cdp"), project.GetCardByID("guest").FilePath);

			File.WriteAllText(serverManifestPath, File.ReadAllText(serverManifestPath).Replace("P6M", "P3M"));
			File.SetLastWriteTime(serverManifestPath, DateTime.Now.AddMinutes(1));
			project = store.OpenProjectFromServer(url, "secret", 7);
			Assert.Equal("P3M", project.Manifest.ExpirationPeriod);
			Assert.Equal(Path.Combine(dirPath, "front.cdp"), project.GetCardByID("standard").FilePath);

			Assert.Contains("Unauthorized", Assert.Throws<Exception>(() => store.OpenProjectFromServer(url, "wrong", 7)).Message);
		}
	}
}
