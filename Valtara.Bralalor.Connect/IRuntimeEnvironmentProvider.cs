/*
 * Exposes the default environment name that ConnectUrlProvider sends to Connect.
 */
using System;

namespace Valtara.Bralalor.Connect
{
    public interface IRuntimeEnvironmentProvider
    {
        string Environment { get; }
    }
}
