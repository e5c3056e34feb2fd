/*
 * Contract for getting a bearer token and its expiry for a scope.
 */
using System.Threading.Tasks;

namespace Valtara.Bralalor.Common
{
    public interface ITokenProvider
    {
        Task<Token> GetTokenAsync(string scope);
    }
}
