// Stands in for the set-up calls of the pre-release Microsoft.AspNetCore.SignalR.Server package,
// which no registry here serves: own code with only the members that the ScanFinder service
// calls, handing the work on to ASP.NET Core SignalR.
using System;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Hubs;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Extensions.DependencyInjection
{
	/// <summary>
	/// The options of AddSignalR.
	/// </summary>
	public class SignalROptions
	{
		public HubPipelineOptions Hubs { get; } = new HubPipelineOptions();
	}

	/// <summary>
	/// Adds SignalR with the pipeline modules of its options as hub filters.
	/// </summary>
	public static class SignalRServerServiceCollectionExtensions
	{
		public static ISignalRServerBuilder AddSignalR(this IServiceCollection services, Action<SignalROptions> configure)
		{
			var options = new SignalROptions();
			configure(options);
			services.Configure<HubOptions>(hubOptions =>
			{
				foreach (var module in options.Hubs.PipelineModules)
				{
					hubOptions.AddFilter(new HubPipelineFilter(module));
				}
			});
			return services.AddSignalR();
		}
	}
}

namespace Microsoft.AspNetCore.Builder
{
	/// <summary>
	/// Maps the program's hubs.
	/// </summary>
	public static class SignalRServerApplicationBuilderExtensions
	{
		/// <summary>
		/// Maps each hub class of the program (the application's assembly) at its class name under
		/// the branch that this runs in.
		/// </summary>
		public static void RunSignalR(this IApplicationBuilder app)
		{
			var applicationName = app.ApplicationServices.GetRequiredService<IWebHostEnvironment>().ApplicationName;
			var hubTypes = Assembly.Load(applicationName).GetTypes().Where(x => typeof(Hub).IsAssignableFrom(x) && !x.IsAbstract);
			var mapHub = typeof(HubEndpointRouteBuilderExtensions).GetMethod(nameof(HubEndpointRouteBuilderExtensions.MapHub), new[] { typeof(IEndpointRouteBuilder), typeof(string) });

			app.UseRouting();
			app.UseEndpoints(endpoints =>
			{
				foreach (var hubType in hubTypes)
				{
					mapHub.MakeGenericMethod(hubType).Invoke(null, new object[] { endpoints, "/" + hubType.Name });
				}
			});
		}
	}
}
