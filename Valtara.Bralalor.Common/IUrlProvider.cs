/*
 * Contract that resolves a service identifier to that service's base URL.
 */
using System;
using System.Threading.Tasks;

namespace Valtara.Bralalor.Common
{
    public interface IUrlProvider
    {
		Task<Uri> GetUrlAsync(string serviceIdentifier);
    }
}
