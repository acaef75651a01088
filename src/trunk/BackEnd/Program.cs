using System;
using ZalvaZo.Cloud.BL;
using ZalvaZo.Common;
using ZalvaZo.Common.Logging;
using ZalvaZo.Common.Variables;

namespace ZalvaZo.Cloud.BackEnd
{
	public class Program
	{
		public static void RegisterServices()
		{
			DIContainer.Instance.Register<ILogger, ConsoleLogger>();
			DIContainer.Instance.Register<IVariableProvider, EnvironmentVariableProvider>();
			DIContainer.Instance.Register<IHttpService, HttpService>();
			DIContainer.Instance.Register<IProjectStore, ProjectStore>();
		}

		/// <summary>
		/// Syncs a project from the cloud web server into the project store at PROJECTS_STORE_ROOT_DIRPATH
		/// </summary>
		public static int Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.WriteLine("BackEnd <webServerUrl> <authToken> <projectId>");
				return 1;
			}

			try
			{
				RegisterServices();
				IProjectStore store = DIContainer.Instance.Resolve<IProjectStore>();
				store.OpenProjectFromServer(args[0], args[1], int.Parse(args[2]));
				return 0;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}
		}
	}
}
