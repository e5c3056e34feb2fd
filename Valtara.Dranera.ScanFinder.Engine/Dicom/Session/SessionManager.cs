/*
 * Keeps at most five scan sessions in memory, keyed by session id, each pairing a scanner from the
 * factory with its session state. GetOrCreateSession is the entry point. For a known id it
 * refreshes LastAccess. Otherwise it builds a scanner, hooks the caller's handler to the scanner's
 * StateChanged event and stores a new SessionData, first evicting the least recently accessed
 * session when the limit is reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace Valtara.Dranera.ScanFinder.Engine.Dicom.Session
{
	public class SessionManager : ISessionManager
	{
        /// <summary>
        /// With five sessions stored, a new id gives Count + 1 = 6 &gt; 5, so one session is
        /// evicted and the count stays at five.
        /// </summary>
        private const int MaximumSessionCount = 5;

		private readonly IDicomScannerFactory scannerFactory;
		private readonly ILogger logger;
        private readonly Dictionary<string, SessionData> sessions;

        public SessionManager(IDicomScannerFactory scannerFactory, ILoggerFactory loggerFactory)
        {
			if (scannerFactory == null)
			{
				throw new ArgumentNullException(nameof(scannerFactory));
			}

			if (loggerFactory == null)
			{
				throw new ArgumentNullException(nameof(loggerFactory));
			}

			this.scannerFactory = scannerFactory;
			this.logger = loggerFactory.CreateLogger<SessionManager>();
			this.sessions = new Dictionary<string, SessionData>();
        }

        public SessionData this[string sessionId]
        {
            get
            {
                lock (this.sessions)
                {
                    // Throws KeyNotFoundException for an unknown id, as the Dictionary indexer
                    // does.
                    return this.sessions[sessionId];
                }
            }
        }

        public SessionData GetOrCreateSession(string sessionId, OnScannerStateChangedHandler handler)
        {
            if(sessionId == null)
            {
                throw new ArgumentNullException(nameof(sessionId));
            }

            // here we need to lock this sessions collections
            this.logger.LogTrace("Searching for session {0}", sessionId);
            // The indexer, ContainsSession, LookupSession and RemoveSession take the same lock.
            lock(this.sessions)
            {
                if(this.sessions.ContainsKey(sessionId))
                {
                    // Logs the timestamp as it was before the refresh below.
                    this.logger.LogTrace("Found session {0}, update time stamp to {1}", sessionId, this.sessions[sessionId].LastAccess);

                    // just update timestamp and return session
                    this.sessions[sessionId].LastAccess = DateTime.Now;
                    return this.sessions[sessionId];
                }

                // otherwise create new session, register event handler and cache new session
                this.logger.LogDebug("Session {0} not found, create new session", sessionId);
                var scanner = this.scannerFactory.CreateScanner(sessionId);
                // The handler receives the event argument, which is the scanner. It is attached
                // only for new sessions, so a handler passed with an existing id is not used.
                scanner.StateChanged += async (s, e) =>
                {
                    await handler(e);
                };
                var sessionData = new SessionData(scanner);

                if(this.sessions.Count + 1 > MaximumSessionCount)
                {
                    // find session with oldest timestamp and throw away
                    var session = sessions.OrderBy(x => x.Value.LastAccess).First();
                    this.logger.LogDebug("Too many sessions, throw away {0}, timestamp = {1}", session.Key, session.Value.LastAccess);
                    // Only the dictionary entry is removed here.
                    this.sessions.Remove(session.Key);
                }

                // Add cannot hit a duplicate key, because the id was checked absent under the same
                // lock.
                this.sessions.Add(sessionId, sessionData);
                return sessionData;
            }
        }

        public bool ContainsSession(string sessionId)
        {
            lock (this.sessions)
            {
                return this.sessions.ContainsKey(sessionId);
            }
        }

        public KeyValuePair<string, SessionData> LookupSession(IDicomScanner scanner)
        {
            lock (this.sessions)
            {
                // Returns a default KeyValuePair, with null key and value, when no session holds
                // this scanner.
                return this.sessions.FirstOrDefault(x => x.Value.Scanner == scanner);
            }
        }

        public void RemoveSession(string sessionId)
        {
            lock (this.sessions)
            {
                this.sessions.Remove(sessionId);
            }
        }
    }
}
