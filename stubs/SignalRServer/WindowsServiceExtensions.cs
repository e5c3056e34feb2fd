// Stands in for Microsoft.AspNetCore.Hosting.WindowsServices, which no registry here serves: the
// Windows service manager is a host that this machine lacks, so this is a plain stand-in.
namespace Microsoft.AspNetCore.Hosting.WindowsServices
{
	/// <summary>
	/// Runs a web host as a service.
	/// </summary>
	public static class WebHostWindowsServiceExtensions
	{
		/// <summary>
		/// With no service manager here, runs the host in the foreground until it is stopped.
		/// </summary>
		public static void RunAsService(this IWebHost host)
		{
			host.Run();
		}
	}
}
