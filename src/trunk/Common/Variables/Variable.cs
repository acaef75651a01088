namespace ZalvaZo.Common.Variables
{
	public class Variable<T>
	{
		public Variable(string name)
		{
			Name = name;
		}

		public string Name { get; set; }
	}
}
