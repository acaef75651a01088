using System;

namespace ZalvaZo.Common.Logging
{
	public class ConsoleLogger : ILogger
	{
		public void Debug(string message)
		{
			Console.WriteLine(message);
		}
	}
}
