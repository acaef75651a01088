using System;
using System.Globalization;

namespace ZalvaZo.Common.Variables
{
	/// <summary>
	/// Reads each variable from the environment variable of the same name
	/// </summary>
	public class EnvironmentVariableProvider : IVariableProvider
	{
		public T GetVariable<T>(Variable<T> variable)
		{
			string value = Environment.GetEnvironmentVariable(variable.Name);
			if (value == null)
				throw new Exception("Variable " + variable.Name + " is not set");
			return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
		}
	}
}
