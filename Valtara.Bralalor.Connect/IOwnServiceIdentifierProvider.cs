/*
 * Exposes the identifier that ConnectUrlProvider sends as myApplication.
 */
namespace Valtara.Bralalor.Connect
{
    public interface IOwnServiceIdentifierProvider
    {
        string OwnServiceIdentifier { get; }
    }
}
