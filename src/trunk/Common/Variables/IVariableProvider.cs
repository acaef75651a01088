namespace ZalvaZo.Common.Variables
{
	public interface IVariableProvider
	{
		T GetVariable<T>(Variable<T> variable);
	}
}
