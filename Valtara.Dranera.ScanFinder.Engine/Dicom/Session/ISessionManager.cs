/*
 * Looks up, creates and removes scan sessions by id, and finds a session from its scanner, so
 * scanner events can be traced back to their session id.
 */
using System.Collections.Generic;

namespace Valtara.Dranera.ScanFinder.Engine.Dicom.Session
{
    public interface ISessionManager
    {
		SessionData this[string sessionId] { get; }

		bool ContainsSession(string sessionId);

        SessionData GetOrCreateSession(string sessionId, OnScannerStateChangedHandler handler);

        KeyValuePair<string, SessionData> LookupSession(IDicomScanner scanner);

        void RemoveSession(string sessionId);
    }
}
