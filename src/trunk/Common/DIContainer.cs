using System;
using System.Collections.Generic;
using System.Reflection;

namespace ZalvaZo.Common
{
	/// <summary>
	/// Creates the registered implementation of a service, its constructor's parameters taken
	/// from the arguments' properties of the same name or else resolved from the container
	/// </summary>
	public class DIContainer
	{
		private static DIContainer instance = new DIContainer();

		private Dictionary<Type, Type> registrations = new Dictionary<Type, Type>();

		public static DIContainer Instance
		{
			get { return instance; }
		}

		public void Register<TService, TImplementation>() where TImplementation : TService
		{
			registrations[typeof(TService)] = typeof(TImplementation);
		}

		public T Resolve<T>()
		{
			return Resolve<T>(null);
		}

		public T Resolve<T>(object arguments)
		{
			return (T)Resolve(typeof(T), arguments);
		}

		private object Resolve(Type service, object arguments)
		{
			Type implementation;
			if (!registrations.TryGetValue(service, out implementation))
				throw new Exception("Type " + service.FullName + " is not registered");

			ConstructorInfo constructor = implementation.GetConstructors()[0];
			var values = new List<object>();
			foreach (ParameterInfo parameter in constructor.GetParameters())
			{
				PropertyInfo argument = arguments == null ? null : arguments.GetType().GetProperty(parameter.Name);
				if (argument != null)
					values.Add(argument.GetValue(arguments));
				else
					values.Add(Resolve(parameter.ParameterType, null));
			}
			return constructor.Invoke(BindingFlags.DoNotWrapExceptions, null, values.ToArray(), null);
		}
	}
}
