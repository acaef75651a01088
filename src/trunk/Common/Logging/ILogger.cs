namespace ZalvaZo.Common.Logging
{
	public interface ILogger
	{
		void Debug(string message);
	}
}
