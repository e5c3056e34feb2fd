/*
 * Entry point that builds a Kestrel web host listening for HTTPS on the loopback address, port
 * 8000, and uses Startup to configure the app. Configuration and the certificate are read from the
 * entry assembly's directory, so the current working directory does not matter. With a debugger
 * attached or the --debug argument, the host runs in the console. Otherwise it runs as a Windows
 * service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.WindowsServices;
using Microsoft.Extensions.Configuration;

namespace Valtara.Dranera.ScanFinder.Core
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var config = new ConfigurationBuilder().AddCommandLine(args).Build();

            // Falls back to the working directory only when GetDirectoryName returns null.
            var pathToContentRoot = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) ?? Directory.GetCurrentDirectory();
            var pfxFile = Path.Combine(pathToContentRoot, "altaren.pfx");

            var host = new WebHostBuilder()
                .UseConfiguration(config)
                .UseKestrel(x => x.ConfigureHttpsDefaults(https => https.ServerCertificate = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(pfxFile, "<certificate-password>")))
                .UseContentRoot(pathToContentRoot)
                .UseStartup<Startup>()
                .UseUrls("https://127.0.0.1:8000")
                .Build();

            if (Debugger.IsAttached || args.Contains("--debug"))
            {
                host.Run();
            }
            else
            {
                host.RunAsService();
            }
        }
    }
}
