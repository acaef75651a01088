// Stand-in for the ZalvaZo Cloud web server, a host these machines lack. It serves the projects under
// a folder (each a manifest.xml with its card designs beside it) as the back end's sync asks for them:
// GET api/project/GetContent/{id}?lastModified={ISO time}, with the CloudAuth cookie.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ZalvaZo.Cloud.Protocol;

namespace ZalvaZo.Cloud.Stubs
{
	public class CloudWebServer
	{
		private string projectsDirPath;
		private string authToken;
		private HttpListener listener = new HttpListener();

		public CloudWebServer(string projectsDirPath, string url, string authToken)
		{
			this.projectsDirPath = projectsDirPath;
			this.authToken = authToken;
			listener.Prefixes.Add(url);
		}

		public static int Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.WriteLine("CloudWebServer <projectsDirPath> <url> <authToken>");
				return 1;
			}

			new CloudWebServer(args[0], args[1], args[2]).Start();
			Console.WriteLine("Serving " + args[0] + " at " + args[1]);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}

		public void Start()
		{
			listener.Start();
			Task.Run(Listen);
		}

		public void Stop()
		{
			listener.Close();
		}

		private void Listen()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return; // stopped
				}

				try
				{
					Serve(context);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e.Message);
					context.Response.StatusCode = 500;
				}
				context.Response.Close();
			}
		}

		private void Serve(HttpListenerContext context)
		{
			Cookie cookie = context.Request.Cookies["CloudAuth"];
			if (cookie == null || cookie.Value != authToken)
			{
				context.Response.StatusCode = 401;
				return;
			}

			Match match = Regex.Match(context.Request.Url.AbsolutePath, @"api/project/GetContent/(\d+)$");
			XElement manifest = null;
			string manifestPath = match.Success ? FindManifest(int.Parse(match.Groups[1].Value), out manifest) : null;
			if (manifestPath == null)
			{
				context.Response.StatusCode = 404;
				return;
			}

			// a missing or unreadable lastModified asks for the whole content
			DateTime lastModified;
			DateTime.TryParse(context.Request.QueryString["lastModified"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out lastModified);

			byte[] json = JsonSerializer.SerializeToUtf8Bytes(GetProject(manifestPath, manifest, lastModified));
			context.Response.ContentType = "application/json";
			context.Response.OutputStream.Write(json);
		}

		private string FindManifest(int projectId, out XElement manifest)
		{
			foreach (string manifestPath in Directory.GetFiles(projectsDirPath, "manifest.xml", SearchOption.AllDirectories))
			{
				manifest = XDocument.Load(manifestPath).Root;
				if ((int)manifest.Element("ProjectID") == projectId)
					return manifestPath;
			}
			manifest = null;
			return null;
		}

		private ProjectDTO GetProject(string manifestPath, XElement manifest, DateTime lastModified)
		{
			var project = new ProjectDTO { Name = (string)manifest.Element("ProjectName"), CustomerName = (string)manifest.Element("CustomerName") };
			if (File.GetLastWriteTimeUtc(manifestPath) <= lastModified)
				return project; // nothing newer

			string dirPath = Path.GetDirectoryName(manifestPath);
			project.Content = new ProjectContentDTO
			{
				LastModified = File.GetLastWriteTime(manifestPath),
				ManifestContent = File.ReadAllBytes(manifestPath),
				Cards = new List<CardDTO>()
			};
			foreach (XElement card in manifest.Element("Cards").Elements())
			{
				string settingsPath = Path.Combine(dirPath, card.Value + ".xml");
				project.Content.Cards.Add(new CardDTO
				{
					CardType = (string)manifest.Element("CardTypes").Elements().FirstOrDefault(ct => (string)ct.Element("CDPID") == card.Value)?.Element("ID"),
					FileName = card.Value + ".cdp",
					FileContent = File.ReadAllBytes(Path.Combine(dirPath, card.Value + ".cdp")),
					SettingsFileContent = File.Exists(settingsPath) ? File.ReadAllBytes(settingsPath) : null
				});
			}
			return project;
		}
	}
}
