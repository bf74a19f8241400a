using System;
using System.Reflection;
using MethodDecorator.Fody.Interfaces;
using Serilog;

namespace CircuitTools
{
	/// <summary>
	/// Traces a decorated method: its entry, exit and failure, with its declaring type.
	/// </summary>
	public static class SourceFileTrace
	{
		public static class MethodTrace
		{
			[AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
			public class TraceAspectAttribute : Attribute, IMethodDecorator
			{
				private MethodBase _method;

				public void Init(object instance, MethodBase method, object[] args) => _method = method;

				public void OnEntry() => Log.Debug("Enter {Type}.{Method}", _method.DeclaringType?.Name, _method.Name);

				public void OnExit() => Log.Debug("Exit {Type}.{Method}", _method.DeclaringType?.Name, _method.Name);

				public void OnException(Exception exception) => Log.Error(exception, "Exception in {Type}.{Method}", _method.DeclaringType?.Name, _method.Name);
			}
		}
	}
}
