// Stands in for the hub pipeline of the pre-release Microsoft.AspNetCore.SignalR.Server package,
// which no registry here serves: own code with only the members that the ScanFinder service
// calls; a pipeline module runs as an ASP.NET Core SignalR hub filter.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.AspNetCore.SignalR.Hubs
{
	/// <summary>
	/// A module of the hub pipeline; OnIncomingError sees every exception that a hub method
	/// throws, which then still reaches the caller.
	/// </summary>
	public abstract class HubPipelineModule
	{
		protected virtual void OnIncomingError(ExceptionContext exceptionContext, IHubIncomingInvokerContext invokerContext)
		{
		}

		internal void RaiseIncomingError(ExceptionContext exceptionContext, IHubIncomingInvokerContext invokerContext)
		{
			this.OnIncomingError(exceptionContext, invokerContext);
		}
	}

	/// <summary>
	/// The exception that a hub method threw.
	/// </summary>
	public class ExceptionContext
	{
		public ExceptionContext(Exception error)
		{
			this.Error = error;
		}

		public Exception Error { get; }
	}

	/// <summary>
	/// The hub and method of an invocation.
	/// </summary>
	public interface IHubIncomingInvokerContext
	{
		Hub Hub { get; }

		MethodDescriptor MethodDescriptor { get; }
	}

	/// <summary>
	/// A hub method by its name.
	/// </summary>
	public class MethodDescriptor
	{
		public string Name { get; set; }
	}

	/// <summary>
	/// The options that hold the pipeline modules.
	/// </summary>
	public class HubPipelineOptions
	{
		public IList<HubPipelineModule> PipelineModules { get; } = new List<HubPipelineModule>();
	}

	/// <summary>
	/// Runs a pipeline module around each hub method invocation.
	/// </summary>
	internal class HubPipelineFilter : IHubFilter
	{
		private readonly HubPipelineModule module;

		public HubPipelineFilter(HubPipelineModule module)
		{
			this.module = module;
		}

		public async ValueTask<object> InvokeMethodAsync(HubInvocationContext invocationContext, Func<HubInvocationContext, ValueTask<object>> next)
		{
			try
			{
				return await next(invocationContext);
			}
			catch (Exception e)
			{
				this.module.RaiseIncomingError(new ExceptionContext(e), new HubIncomingInvokerContext(invocationContext));
				throw;
			}
		}
	}

	/// <summary>
	/// The hub and method of an ASP.NET Core SignalR invocation.
	/// </summary>
	internal class HubIncomingInvokerContext : IHubIncomingInvokerContext
	{
		public HubIncomingInvokerContext(HubInvocationContext invocation)
		{
			this.Hub = invocation.Hub;
			this.MethodDescriptor = new MethodDescriptor { Name = invocation.HubMethodName };
		}

		public Hub Hub { get; }

		public MethodDescriptor MethodDescriptor { get; }
	}
}
