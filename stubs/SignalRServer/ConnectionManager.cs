// Stands in for the connection manager of the pre-release Microsoft.AspNetCore.SignalR.Server
// package, which no registry here serves: own code with only the members that the ScanFinder
// service calls, handing the work on to ASP.NET Core SignalR.
using System;
using System.Dynamic;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.AspNetCore.SignalR.Infrastructure
{
	/// <summary>
	/// Gives code outside a hub the means to call that hub's clients.
	/// </summary>
	public interface IConnectionManager
	{
		HubContext GetHubContext<THub>() where THub : Hub;
	}

	/// <summary>
	/// Hands each hub context on to ASP.NET Core SignalR's IHubContext of that hub.
	/// </summary>
	public class ConnectionManager : IConnectionManager
	{
		private readonly IServiceProvider services;

		public ConnectionManager(IServiceProvider services)
		{
			this.services = services ?? throw new ArgumentNullException(nameof(services));
		}

		public HubContext GetHubContext<THub>() where THub : Hub
		{
			return new HubContext(this.services.GetRequiredService<IHubContext<THub>>().Clients.All);
		}
	}

	/// <summary>
	/// The clients of one hub.
	/// </summary>
	public class HubContext
	{
		internal HubContext(IClientProxy all)
		{
			this.Clients = new HubContextClients(new DynamicClientProxy(all));
		}

		public HubContextClients Clients { get; }
	}

	/// <summary>
	/// All clients of a hub as a dynamic object: a method invoked on it is sent, with its
	/// arguments, to every connected client.
	/// </summary>
	public class HubContextClients
	{
		internal HubContextClients(DynamicObject all)
		{
			this.All = all;
		}

		public dynamic All { get; }
	}

	/// <summary>
	/// Sends every method invoked on it to the clients behind the proxy.
	/// </summary>
	internal class DynamicClientProxy : DynamicObject
	{
		private readonly IClientProxy clients;

		public DynamicClientProxy(IClientProxy clients)
		{
			this.clients = clients;
		}

		public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
		{
			result = this.clients.SendCoreAsync(binder.Name, args);
			return true;
		}
	}
}
