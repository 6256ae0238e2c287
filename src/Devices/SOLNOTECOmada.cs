/*
 * Keeps a live view of a network management server's switches and powered Ethernet ports over its
 * REST API, and lets callers switch port power or restart a port. Link runs the whole setup under
 * linkLock: it reads the controller ID, gets a client-credentials token, picks a site, runs one
 * full topology query and then starts a timer whose callback repeats that query. Every API call
 * goes through request, which refreshes the token when it has expired and retries once after an
 * auth failure. The shared HTTP session is used only under httpLock, token refresh under
 * refreshLock, and the switch and port dictionaries under topologyLock. Add, update and offline
 * events are raised outside those locks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Switches and ports are kept in dictionaries and are never removed from them. A switch that
    /// drops out of the topology is marked offline and keeps its entry.
    /// </summary>
    public class SOLNOTECOmada : SOLNOTEC.BaseClass.SOLNOTECBaseActions
    {
        private SOLNOTEC.Support.SOLNOTECHttp http;
        private SOLNOTEC.Support.SOLNOTECPolling pollingTimer;
        /// <summary>
        /// Set when the token endpoint answered with a credential rejection. It lets callers tell a
        /// bad client ID or secret apart from a network or server failure.
        /// </summary>
        private volatile bool authRejected;
        /// <summary>
        /// Set only by Dispose and never cleared. Once set, Link returns false and timer polls
        /// return at once, so a disposed instance cannot be linked again.
        /// </summary>
        private volatile bool disposed;
        /// <summary>
        /// True once markUnavailable has sent offline events. It stops those events from repeating
        /// on every failed poll, and the next successful topology query uses it to force update
        /// events for everything.
        /// </summary>
        private volatile bool offlineEventsSent;
        /// <summary>
        /// Makes sure the expired-token rejection error is raised only once per run of failed
        /// polls. It is cleared on link reset and on each accepted token.
        /// </summary>
        private volatile bool accessRejectionReported;
        private int port = 443;
        private string site = string.Empty;
        private string siteId = string.Empty;
        private string controllerId = string.Empty;
        private string controllerVersion = string.Empty;
        /// <summary>
        /// Passed to the polling timer's Start when polling begins, so a change only takes effect
        /// at the next link.
        /// </summary>
        private int pollingInterval = 60;
        /// <summary>
        /// Serializes use of the shared HTTP session. The session's Answered, Status and
        /// NoAnswerReason are read under the same lock so they belong to this call and not to
        /// another thread's.
        /// </summary>
        private readonly object httpLock = new object();
        /// <summary>
        /// Serializes token refresh, so concurrent requests that all find an expired token end up
        /// with one new token instead of several.
        /// </summary>
        private readonly object refreshLock = new object();
        /// <summary>
        /// Held by Link and Dispose for their whole run, and taken by the timer poll with TryEnter.
        /// A poll never overlaps a link, and a poll that fires during a link is skipped.
        /// </summary>
        private readonly object linkLock = new object();
        /// <summary>
        /// Guards both dictionaries. It is held only while they are read or changed, never while
        /// events are raised.
        /// </summary>
        private readonly object topologyLock = new object();
        private readonly Dictionary<string, OmadaSwitch> switches =
            new Dictionary<string, OmadaSwitch>();
        private readonly Dictionary<string, OmadaPort> ports =
            new Dictionary<string, OmadaPort>();
        private string clientId = string.Empty;
        private string clientSecret = string.Empty;
        private string accessToken = string.Empty;
        /// <summary>
        /// A UTC instant that is set 300 seconds before the server's stated expiry. MinValue means
        /// there is no usable token.
        /// </summary>
        private DateTime accessTokenExpiresAt = DateTime.MinValue;

        /// <summary>
        /// A request failing with HTTP 401 or one of these error codes gets one token refresh and
        /// one retry. request also reports the first of these codes when it cannot get a token at
        /// all.
        /// </summary>
        private static readonly int[] authErrors = new int[] { -44112, -44113, -44111, -44106 };
        public SOLNOTECOmada() { }
        public int Port
        {
            get { return port; }
        }

        private void setPort(int value)
        {
            port = value;
        }

        public string Site
        {
            get { return site; }
        }

        private void setSite(string value)
        {
            site = value;
        }

        public string SiteId
        {
            get { return siteId; }
        }

        private void setSiteId(string value)
        {
            siteId = value;
        }

        public string ControllerId
        {
            get { return controllerId; }
        }

        private void setControllerId(string value)
        {
            controllerId = value;
        }

        public string ControllerVersion
        {
            get { return controllerVersion; }
        }

        private void setControllerVersion(string value)
        {
            controllerVersion = value;
        }

        public override int pollingSeconds
        {
            get { return pollingInterval; }
            set { pollingInterval = value; }
        }

        public override string ToString()
        {
            // Used in console logs, including the result line that performLink writes.
            return string.Format(" Address:{0} Port:{1} Id:{2} Version:{3} Site:{4} SiteId:{5} Online:{6}", Address, Port, ControllerId, ControllerVersion, Site, SiteId, isOnline ? "True" : "False");
        }
        /// <summary>
        /// Returns a new list built under the lock, so callers can iterate it while a poll changes
        /// the dictionary.
        /// </summary>
        public List<OmadaSwitch> Switches
        {
            get
            {
                lock (topologyLock)
                {
                    return switches.Values.ToList();
                }
            }
        }

        public List<OmadaPort> Ports
        {
            get
            {
                lock (topologyLock)
                {
                    return ports.Values.ToList();
                }
            }
        }

        /// <summary>
        /// The MAC goes through OmadaJson.mac, the same function used to build the dictionary keys
        /// in pollControllerLocked, so the lookup matches those keys. Returns null when no such
        /// switch has been seen.
        /// </summary>
        public OmadaSwitch getSwitch(string mac)
        {
            if (onConsole != null)
            {
                onConsole("GetSwitch MAC:" + mac);
            }

            lock (topologyLock)
            {
                OmadaSwitch value;
                return switches.TryGetValue(OmadaJson.mac(mac), out value) ? value : null;
            }
        }
        /// <summary>
        /// Tests credentials without touching this instance's connection, using a throwaway
        /// instance that is always disposed. Returns null when the host is empty, the server cannot
        /// be reached or an exception is thrown, and false when the ID or secret is empty or the
        /// server explicitly rejected them. Returns true only when a token was issued.
        /// </summary>
        public bool? checkLogin(string host, string clientId, string clientSecret, int port = 0)
        {
            if (onConsole != null)
            {
                onConsole(string.Format("Checking Omada login host:{0} port:{1} clientId:{2} clientSecret:{3}", host, port, clientId, string.IsNullOrEmpty(clientSecret) ? string.Empty : "****"));
            }

            // The probe copies only the logging callbacks. Its link, add, update and error events
            // are never wired, so nothing reaches the caller's device tree.
            SOLNOTECOmada probe = new SOLNOTECOmada();
            probe.onConsole = onConsole;
            probe.onException = onException;

            try
            {
                probe.Address = (host ?? string.Empty).Trim();
                probe.setPort(port > 0 ? port : 443);
                probe.clientId = (clientId ?? string.Empty).Trim();
                probe.clientSecret = (clientSecret ?? string.Empty).Trim();

                if (probe.Address == string.Empty)
                {
                    return null;
                }

                if (probe.clientId == string.Empty || probe.clientSecret == string.Empty)
                {
                    return false;
                }

                probe.http = new SOLNOTEC.Support.SOLNOTECHttp(false, true);
                probe.http.onConsole = onConsole;
                probe.http.onException = onException;

                if (!probe.http.Link(string.Format("https://{0}:{1}", probe.Address, probe.Port), 5, "close"))
                {
                    return null;
                }

                if (!probe.readControllerInfo())
                {
                    return null;
                }

                // An empty previous token means any valid cached token would be accepted. A fresh
                // probe has none, so this always asks the server.
                if (probe.authenticate(string.Empty))
                {
                    return true;
                }

                // A failed token request that was not a rejection, such as no answer, falls
                // through to the final return null ("unknown").
                if (probe.authRejected)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (onException != null)
                {
                    onException("checkLogin", ex);
                }
            }
            finally
            {
                probe.Dispose();
            }

            return null;
        }

        /// <summary>
        /// Linking and disposal are serialized through linkLock, so two Link calls, or a Link and a
        /// Dispose, never interleave.
        /// </summary>
        public bool Link(string host, string clientId, string clientSecret, string site = "", int port = 0)
        {
            if (onConsole != null)
            {
                onConsole(string.Format("Link host:{0} port:{1} clientId:{2} site:{3}", host, port, clientId, site));
            }

            lock (linkLock)
            {
                return performLink(host, clientId, clientSecret, site, port);
            }
        }

        /// <summary>
        /// Steps run in a fixed order because each depends on the one before. The controller ID
        /// from readControllerInfo goes into the token body and every API path, the token is needed
        /// for the site list, and the site ID is needed for the topology query. Any failure leaves
        /// the instance offline and raises offline events through markUnavailable in the finally
        /// block. onBegin and onEnd always come in pairs; the early disposed return happens before
        /// either one.
        /// </summary>
        private bool performLink(string host, string clientId, string clientSecret, string site, int port)
        {
            if (onConsole != null)
            {
                onConsole(string.Format("PerformLink host:{0} port:{1}", host, port));
            }

            if (disposed)
            {
                return false;
            }

            if (onBegin != null)
            {
                onBegin();
            }

            bool result = false;
            bool succeeded = false;

            try
            {
                // Runs before the new settings are checked, so even a link that fails on an empty
                // host has already stopped the old timer and dropped the old token.
                resetConnection();

                Address = (host ?? string.Empty).Trim();
                setPort(port > 0 ? port : 443);
                setSite((site ?? string.Empty).Trim());
                this.clientId = (clientId ?? string.Empty).Trim();
                this.clientSecret = (clientSecret ?? string.Empty).Trim();

                if (Address == string.Empty)
                {
                    if (onInvalidIP != null)
                    {
                        onInvalidIP();
                    }

                    return false;
                }

                if (this.clientId == string.Empty || this.clientSecret == string.Empty)
                {
                    if (onError != null)
                    {
                        onError("Client ID and client secret are required for Omada OpenAPI login.");
                    }

                    if (onInvalidLogin != null)
                    {
                        onInvalidLogin();
                    }

                    return false;
                }

                // The old session is replaced rather than reused, so no Authorization header from
                // an earlier link carries over.
                if (http != null)
                {
                    http.Dispose();
                }

                http = new SOLNOTEC.Support.SOLNOTECHttp(false, true);
                http.onConsole = onConsole;
                http.onException = onException;

                if (!http.Link(string.Format("https://{0}:{1}", Address, Port), 15, "close"))
                {
                    if (onInvalidIP != null)
                    {
                        onInvalidIP();
                    }

                    return false;
                }

                if (!readControllerInfo())
                {
                    if (onError != null)
                    {
                        onError(string.Format("Omada controller information failed at {0}:{1}", Address, Port));
                    }

                    if (onInvalidIP != null)
                    {
                        onInvalidIP();
                    }

                    return false;
                }

                if (!authenticate(string.Empty))
                {
                    // Only a server rejection fires onInvalidLogin. A failure with no answer or an
                    // unexpected reply is reported as a generic token failure.
                    if (authRejected)
                    {
                        if (onError != null)
                        {
                            onError("Omada OpenAPI rejected the client ID or client secret.");
                        }

                        if (onInvalidLogin != null)
                        {
                            onInvalidLogin();
                        }
                    }
                    else if (onError != null)
                    {
                        onError(string.Format("Omada OpenAPI token request failed at {0}:{1}", Address, Port));
                    }

                    return false;
                }

                // readSiteInfo raises its own error message, so none is added here.
                if (!readSiteInfo())
                {
                    return false;
                }

                int errorCode;
                // The first topology query runs here, so the add events for every switch and port
                // fire before Link returns true.
                if (!pollControllerLocked(out errorCode))
                {
                    if (onError != null)
                    {
                        onError(string.Format("Omada topology query failed ({0}).", errorCode));
                    }

                    return false;
                }

                // Dispose sets disposed before it waits for linkLock. A Dispose called while this
                // link was running is caught here, and polling is not started for an instance that
                // is being torn down.
                if (disposed)
                {
                    return false;
                }

                isOnline = true;
                isLinked = true;

                // Polling starts last, after the instance is marked online and linked.
                startPolling();
                succeeded = true;
                result = true;
            }
            catch (Exception ex)
            {
                if (onException != null)
                {
                    onException("performLink", ex);
                }
            }
            finally
            {
                if (onConsole != null)
                {
                    onConsole(string.Format("PerformLink result:{0} omada:{1}", succeeded ? "Succeeded" : "Failed", this));
                }

                if (!succeeded)
                {
                    try
                    {
                        markUnavailable();
                    }
                    catch (Exception ex)
                    {
                        if (onException != null)
                        {
                            onException("performLink.reset", ex);
                        }
                    }
                }

                if (onEnd != null)
                {
                    onEnd();
                }
            }

            return result;
        }

        /// <summary>
        /// Asks the timer for an immediate poll. Before the first successful link, and after a
        /// reset, there is no timer and this does nothing.
        /// </summary>
        public void Refresh()
        {
            if (onConsole != null)
            {
                onConsole("Refresh");
            }

            if (pollingTimer != null)
            {
                pollingTimer.PollNow();
            }
        }

        /// <summary>
        /// Pushes the new logger to the session, the timer and every switch and port already known.
        /// Switches and ports created later get the logger current at the time they are created.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;

            if (http != null)
            {
                http.onConsole = console;
            }

            if (pollingTimer != null)
            {
                pollingTimer.onConsole = console;
            }

            foreach (SOLNOTEC.BaseClass.SOLNOTECBaseDevice device in deviceSnapshot())
            {
                device.onConsole = console;
            }

            if (console != null)
            {
                console("SetConsole:" + this.ToString());
            }
        }

        /// <summary>
        /// Sets disposed before taking linkLock, so a link in progress stops at its next check and
        /// any timer poll returns early. The topology dictionaries are left as they are.
        /// </summary>
        public override void Dispose()
        {
            if (onConsole != null)
            {
                onConsole("Dispose");
            }

            disposed = true;

            lock (linkLock)
            {
                resetConnection();

                if (http != null)
                {
                    http.Dispose();
                }

                http = null;
            }
        }

        /// <summary>
        /// Clears the connection state but keeps the switches, ports and offlineEventsSent. A later
        /// link reuses the existing objects and raises update events for them, not add events.
        /// </summary>
        private void resetConnection()
        {
            if (onConsole != null)
            {
                onConsole("Reset connection");
            }

            if (pollingTimer != null)
            {
                pollingTimer.Dispose();
            }

            pollingTimer = null;

            accessToken = string.Empty;
            accessTokenExpiresAt = DateTime.MinValue;
            authRejected = false;
            accessRejectionReported = false;
            setSiteId(string.Empty);
            isOnline = false;
            isLinked = false;
        }

        /// <summary>
        /// Switches come first and then ports, copied under the lock so the caller can iterate
        /// freely.
        /// </summary>
        private List<SOLNOTEC.BaseClass.SOLNOTECBaseDevice> deviceSnapshot()
        {
            lock (topologyLock)
            {
                List<SOLNOTEC.BaseClass.SOLNOTECBaseDevice> snapshot = new List<SOLNOTEC.BaseClass.SOLNOTECBaseDevice>();
                snapshot.AddRange(switches.Values);
                snapshot.AddRange(ports.Values);
                return snapshot;
            }
        }

        /// <summary>
        /// Always sets isOnline to false. The per-device offline events go out only once until a
        /// successful topology query clears offlineEventsSent. Ports are reached through each
        /// switch's own Ports list, not through the ports dictionary.
        /// </summary>
        private void markUnavailable()
        {
            if (onConsole != null)
            {
                onConsole(string.Format("Mark {0} devices offline", offlineEventsSent));
            }

            isOnline = false;

            if (offlineEventsSent)
            {
                return;
            }

            offlineEventsSent = true;

            // Switches is a copied list, so the dictionary lock is not held while events are
            // raised.
            foreach (OmadaSwitch item in Switches)
            {
                item.setAvailable(false);

                if (onUpdate != null)
                {
                    onUpdate(item);
                }

                foreach (OmadaPort nested in item.Ports)
                {
                    nested.markUnavailable();

                    if (onUpdate != null)
                    {
                        onUpdate(nested);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces any existing timer, so two timers never drive poll at the same time.
        /// </summary>
        private void startPolling()
        {
            if (onConsole != null)
            {
                onConsole("Set controller polling seconds " + pollingSeconds);
            }

            if (pollingTimer != null)
            {
                pollingTimer.Dispose();
            }

            pollingTimer = new SOLNOTEC.Support.SOLNOTECPolling();
            pollingTimer.onConsole = onConsole;
            pollingTimer.onException = onException;
            // The timer calls poll on each interval. Succeeded and Failed are reported back to it
            // from poll.
            pollingTimer.onTimedout = poll;
            pollingTimer.Start(pollingSeconds);
        }

        /// <summary>
        /// Timer callback. It skips the tick instead of waiting when a link holds linkLock, and it
        /// also skips when the link reset the site ID and has not restored it. On failure it marks
        /// everything offline and raises the credential error once. An exception is reported to the
        /// timer as a failure and is not rethrown.
        /// </summary>
        private void poll()
        {
            if (onConsole != null)
            {
                onConsole("Poll timed out");
            }

            if (disposed)
            {
                return;
            }

            if (!Monitor.TryEnter(linkLock))
            {
                return;
            }

            try
            {
                if (disposed || SiteId == string.Empty)
                {
                    return;
                }

                int errorCode;
                if (pollControllerLocked(out errorCode))
                {
                    isOnline = true;

                    if (pollingTimer != null)
                    {
                        pollingTimer.Succeeded();
                    }
                }
                else
                {
                    // authRejected can only be true here when request tried a refresh inside this
                    // query and the server rejected the credentials.
                    if (authRejected && !accessRejectionReported)
                    {
                        accessRejectionReported = true;

                        if (onError != null)
                        {
                            onError("Omada OpenAPI token has expired and re-authentication was rejected.");
                        }
                    }

                    markUnavailable();

                    if (pollingTimer != null)
                    {
                        pollingTimer.Failed();
                    }
                }
            }
            catch (Exception ex)
            {
                if (onException != null)
                {
                    onException("Poll timed out", ex);
                }

                if (pollingTimer != null)
                {
                    pollingTimer.Failed();
                }
            }
            finally
            {
                Monitor.Exit(linkLock);
            }
        }
        /// <summary>
        /// Reads /api/info without any token; the controller ID it returns is needed for the token
        /// request itself. A non-2xx reply or no answer fails. A 2xx reply whose body has no
        /// result.omadacId also fails, because ControllerId stays empty.
        /// </summary>
        private bool readControllerInfo()
        {
            if (onConsole != null)
            {
                onConsole("ReadControllerInfo");
            }

            // The session is read into a local once, so a concurrent Dispose that sets http to
            // null cannot cause a null dereference partway through.
            SOLNOTEC.Support.SOLNOTECHttp session = http;

            if (session == null)
            {
                return false;
            }

            int status;
            JObject json;
            string response;
            bool answered;

            lock (httpLock)
            {
                response = session.getString("/api/info", 1);
                answered = session.Answered;
                status = session.Status;
            }

            if (!answered || status < 200 || status >= 300)
            {
                if (onConsole != null)
                {
                    onConsole(string.Format("ReadControllerInfo status:{0}", status));
                }

                return false;
            }

            json = OmadaJson.getObject(this.parseJson(response), "result");
            setControllerId(OmadaJson.getString(json, "omadacId", string.Empty));
            setControllerVersion(OmadaJson.getString(json, "controllerVer", string.Empty));

            if (onConsole != null)
            {
                onConsole("Controller ID:" + ControllerId + " Version:" + ControllerVersion);
            }

            return ControllerId != string.Empty;
        }

        /// <summary>
        /// previousToken is the token the caller saw fail or expire. If the cached token is
        /// non-empty, different from it and not expired, another thread has already refreshed it
        /// and the call returns true without a request. Passing an empty string accepts any valid
        /// cached token.
        /// </summary>
        private bool authenticate(string previousToken)
        {
            if (onConsole != null)
            {
                onConsole("Authenticate previousTokenSeen:" + (previousToken != string.Empty));
            }

            SOLNOTEC.Support.SOLNOTECHttp session;
            int status;
            string accessCode;
            string response;

            lock (refreshLock)
            {
                if (accessToken != string.Empty &&
                    accessToken != previousToken &&
                    DateTime.UtcNow < accessTokenExpiresAt)
                {
                    return true;
                }

                session = http;

                if (session == null)
                {
                    return false;
                }

                JObject body = new JObject();
                body["omadacId"] = ControllerId;
                body["client_id"] = clientId;
                body["client_secret"] = clientSecret;
                string content = body.ToString(Newtonsoft.Json.Formatting.None);

                bool answered;
                int errorCode;
                int expiresSeconds;

                lock (httpLock)
                {
                    // Removes any old Authorization header first, so the expired token is not sent
                    // with the token request.
                    session.AddDefaultHeader("Authorization", null);

                    response = session.postString("/openapi/authorize/token?grant_type=client_credentials", content, null, "close");
                    answered = session.Answered;
                    status = session.Status;

                    JObject responseJson = this.parseJson(response);
                    // When the body has no errorCode, an HTTP 200 counts as 0 and any other status
                    // as -1.
                    errorCode = OmadaJson.getInt(responseJson, "errorCode", status == 200 ? 0 : -1);
                    JObject result = OmadaJson.getObject(responseJson, "result");

                    // A token is taken only from an answered request. expiresIn defaults to 7200
                    // seconds when missing.
                    accessCode = answered ? OmadaJson.getString(result, "accessToken", string.Empty) : string.Empty;
                    expiresSeconds = OmadaJson.getInt(result, "expiresIn", 7200);

                    if (accessCode != string.Empty)
                    {
                        // The new token is set as a default header on the shared session, so each
                        // later request carries it without adding it per call.
                        session.AddDefaultHeader("Authorization", "AccessToken=" + accessCode);
                    }
                }

                if (accessCode == string.Empty)
                {
                    accessToken = string.Empty;
                    accessTokenExpiresAt = DateTime.MinValue;

                    // Only an answered request counts as a rejection: HTTP 401 or 403, or an
                    // errorCode from -44000 down to -44999. For example -44112 sets authRejected,
                    // while -1 (no errorCode and a non-200 status) does not, and the link reports
                    // it as a generic failure.
                    if (answered && (
                        status == 401 ||
                        status == 403 ||
                        (errorCode <= -44000 && errorCode > -45000)))
                    {
                        authRejected = true;
                    }

                    if (onConsole != null)
                    {
                        onConsole(string.Format(
                            "Authenticate rejected answered:{0} status:{1} errorCode:{2} authRejected:{3} response:{4}",
                            answered ? string.Empty : "NoAnswer", status, errorCode, authRejected, response));
                    }

                    return false;
                }

                accessToken = accessCode;
                // The token is treated as expired 300 seconds early, but never less than 60
                // seconds after issue. For example, expiresIn 7200 gives 6900 seconds, and
                // expiresIn 200 gives max(60, -100) = 60 seconds.
                accessTokenExpiresAt = DateTime.UtcNow.AddSeconds(Math.Max(60, expiresSeconds - 300));
                authRejected = false;
                accessRejectionReported = false;

                if (onConsole != null)
                {
                    onConsole(string.Format(
                        "Authenticate accepted tokenBytes:{0} expiresInSeconds:{1}",
                        accessToken.Length, expiresSeconds));
                }
            }

            return true;
        }
        /// <summary>
        /// Picks the site whose ID is used in all topology paths. If the server lists exactly one
        /// site, that site is used whatever name is configured. Otherwise a case-insensitive name
        /// match is tried first, then a match of the configured value against a site's id. On
        /// success Site is replaced with the server's own name for that site.
        /// </summary>
        private bool readSiteInfo()
        {
            if (onConsole != null)
            {
                onConsole("ReadSiteInfo site:" + Site);
            }

            int errorCode;
            List<JObject> sites = apiList("/openapi/v2/" + ControllerId + "/sites", out errorCode);

            if (sites == null)
            {
                if (onError != null)
                {
                    onError(string.Format("Omada site query failed ({0}).", errorCode));
                }

                return false;
            }

            JObject selected = null;

            if (sites.Count == 1)
            {
                selected = sites[0];
            }
            else
            {
                selected = sites.FirstOrDefault(isConfiguredSite) ?? sites.FirstOrDefault(isConfiguredSiteId);
            }

            if (selected == null)
            {
                // The error lists the names of all sites, so the configured name can be corrected.
                string available = string.Join(", ", sites.Select(delegate(JObject row) { return OmadaJson.getString(row, "name", string.Empty); }));
                if (onError != null)
                {
                    onError("Configured Omada site was not found: " + Site + ". Available sites: " + available);
                }

                return false;
            }

            setSiteId(OmadaJson.getString(selected, "id", string.Empty));
            setSite(OmadaJson.getString(selected, "name", Site));

            if (onConsole != null)
            {
                onConsole("ReadSiteInfo site:" + Site + " SiteId:" + SiteId);
            }

            // A matched row with no id still fails the link.
            return SiteId != string.Empty;
        }

        /// <summary>
        /// Callers hold linkLock (performLink through Link, and poll through TryEnter). It fetches
        /// the full device list and port list, keeps only PoE ports with a positive port number on
        /// non-gateway devices, and groups them by switch MAC. It then creates or updates switches
        /// and ports and marks switches missing from that set as offline. It returns false only
        /// when one of the two lists cannot be fetched, and errorCode then carries that list's
        /// failure code.
        /// </summary>
        private bool pollControllerLocked(out int errorCode)
        {
            if (onConsole != null)
            {
                onConsole("PollController begin");
            }

            errorCode = 0;

            List<JObject> deviceRows = apiList("/openapi/v2/" + ControllerId + "/sites/" + SiteId + "/devices", out errorCode);

            if (deviceRows == null)
            {
                return false;
            }

            List<JObject> portRows = apiList("/openapi/v2/" + ControllerId + "/sites/" + SiteId + "/switch-ports/_search", out errorCode);

            if (portRows == null)
            {
                return false;
            }

            if (onConsole != null)
            {
                onConsole(string.Format("PollController devices:{0} ports:{1}", deviceRows.Count, portRows.Count));
            }

            Dictionary<string, JObject> remoteDevices = new Dictionary<string, JObject>();

            foreach (JObject row in deviceRows)
            {
                // Device rows without a MAC are dropped. A later row with the same MAC overwrites
                // an earlier one.
                string mac = OmadaJson.mac(OmadaJson.getString(row, "mac", string.Empty));
                if (mac != string.Empty)
                {
                    remoteDevices[mac] = row;
                }
            }

            Dictionary<string, List<JObject>> activePorts = new Dictionary<string, List<JObject>>();

            foreach (JObject row in portRows)
            {
                string mac = OmadaJson.mac(OmadaJson.getString(row, "switchMac", string.Empty));
                // Rows with an empty switch MAC, a "poe" value other than 1, or a port number of 0
                // or less are skipped.
                if (mac == string.Empty ||
                    OmadaJson.getInt(row, "poe", 0) != 1 ||
                    OmadaJson.getInt(row, "port", 0) <= 0)
                {
                    continue;
                }

                JObject device;
                // Ports whose switch MAC belongs to a device of type "gateway" are excluded. A
                // port whose MAC is missing from the device list is still kept.
                if (remoteDevices.TryGetValue(mac, out device) &&
                    OmadaJson.getString(device, "type", string.Empty) == "gateway")
                {
                    continue;
                }

                List<JObject> list;
                if (!activePorts.TryGetValue(mac, out list))
                {
                    activePorts[mac] = list = new List<JObject>();
                }

                list.Add(row);
            }

            // Both lists arrived, so the offline flag is cleared. If offline events had been sent,
            // every switch and port below gets an update event, so consumers see them come back.
            bool unavailableChanged = offlineEventsSent;
            offlineEventsSent = false;

            foreach (KeyValuePair<string, List<JObject>> item in activePorts)
            {
                OmadaSwitch device;
                bool deviceCreated;

                lock (topologyLock)
                {
                    deviceCreated = !switches.TryGetValue(item.Key, out device);
                    if (deviceCreated)
                    {
                        device = new OmadaSwitch(this, item.Key);
                        device.onConsole = onConsole;
                        switches[item.Key] = device;
                    }
                }

                JObject remote;
                // When the switch has its own device row, it is updated from that row. Otherwise
                // only the switchName of its first port row is available.
                bool deviceChanged = remoteDevices.TryGetValue(item.Key, out remote) ?
                    device.updateFromOperation(remote) :
                    device.setConfigName(OmadaJson.getString(item.Value[0], "switchName", string.Empty));

                // A switch seen only through its ports has no status of its own. Having port data
                // is taken as proof that it is online.
                if (remote == null && !device.isAvailable)
                {
                    device.setAvailable(true);
                    deviceChanged = true;
                }

                if (unavailableChanged)
                {
                    deviceChanged = true;
                }

                // Raises the switch's port count to the highest port number seen, and never lowers
                // it. For example, ports 1, 2 and 8 raise a count of 4 to 8.
                int maxPort = item.Value.Max(delegate(JObject row) { return OmadaJson.getInt(row, "port", 0); });

                if (maxPort > device.PoePortCount)
                {
                    device.setPoePortCount(maxPort);
                }

                // A new switch gets onAdd and no onUpdate in the same pass. Its ports are added
                // and announced after this.
                if (deviceCreated)
                {
                    if (onAdd != null)
                    {
                        onAdd(device);
                    }
                }
                else if (deviceChanged)
                {
                    if (onUpdate != null)
                    {
                        onUpdate(device);
                    }
                }

                // Ports are handled in ascending port number, so new ports are added to the switch
                // and announced in that order.
                foreach (JObject row in item.Value.OrderBy(delegate(JObject portRow) { return OmadaJson.getInt(portRow, "port", 0); }))
                {
                    int portIndex = OmadaJson.getInt(row, "port", 0);
                    // The key combines the switch MAC and the port number, so the same port number
                    // on two switches gives two entries.
                    string key = string.Format("{0}.PORT.{1}", device.MAC, portIndex);

                    OmadaPort port;
                    bool portCreated;

                    lock (topologyLock)
                    {
                        portCreated = !ports.TryGetValue(key, out port);
                        if (portCreated)
                        {
                            port = new OmadaPort(device, portIndex);
                            port.onConsole = onConsole;
                            ports[key] = port;
                        }
                    }

                    // A switch-level change counts as a change for each of its ports, so ports
                    // also get update events when their switch came back online.
                    bool portChanged = port.updateFromStatus(row) | deviceChanged;

                    if (portCreated)
                    {
                        device.addPort(port);

                        if (onAdd != null)
                        {
                            onAdd(port);
                        }
                    }
                    else if (portChanged)
                    {
                        if (onUpdate != null)
                        {
                            onUpdate(port);
                        }
                    }
                }
            }

            // Switches with no PoE ports in this result are set offline, along with each of their
            // ports. This repeats on every poll while they stay absent, and offlineEventsSent does
            // not suppress it.
            foreach (OmadaSwitch staleDevice in Switches)
            {
                if (activePorts.ContainsKey(staleDevice.MAC))
                {
                    continue;
                }

                staleDevice.setAvailable(false);

                if (onUpdate != null)
                {
                    onUpdate(staleDevice);
                }

                foreach (OmadaPort stalePort in staleDevice.Ports)
                {
                    stalePort.markUnavailable();

                    if (onUpdate != null)
                    {
                        onUpdate(stalePort);
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Walks the pages of a list endpoint, up to 100 pages of 1000 rows. It stops on an empty
        /// page or once the rows collected reach totalRows. For example, totalRows 2500 takes pages
        /// 1 to 3. A missing totalRows defaults to the rows already collected, so only one page is
        /// read. A failed page returns null and drops the earlier pages.
        /// </summary>
        private List<JObject> apiList(string path, out int errorCode)
        {
            if (onConsole != null)
            {
                onConsole("ApiList path:" + path);
            }

            errorCode = 0;
            List<JObject> rows = new List<JObject>();

            for (int page = 1; page <= 100; page++)
            {
                string requestPath = string.Format("{0}?page={1}&pageSize={2}", path, page, 1000);
                JObject response = request("GET", requestPath, null, out errorCode);

                if (response == null)
                {
                    return null;
                }

                JObject data = OmadaJson.getObject(response, "result");
                // Non-object entries in the data array are skipped.
                JArray current = OmadaJson.getArray(data, "data");

                foreach (JObject row in current.OfType<JObject>())
                {
                    rows.Add(row);
                }

                int totalRows = OmadaJson.getInt(data, "totalRows", rows.Count);

                if (current.Count == 0 || rows.Count >= totalRows)
                {
                    break;
                }
            }

            return rows;
        }

        /// <summary>
        /// Returns the parsed body only when its errorCode is 0, and null otherwise. errorCode is
        /// -1 when there is no session or no answer, the HTTP status when the body is not JSON, and
        /// the body's errorCode otherwise. An expired token is refreshed before the first attempt.
        /// A reply with HTTP 401 or an authErrors code triggers one refresh and one more attempt.
        /// </summary>
        private JObject request(string method, string path, JObject body, out int errorCode)
        {
            if (onConsole != null)
            {
                onConsole("Request " + method + " " + path + " " + (body == null ? null : body.ToString(Newtonsoft.Json.Formatting.None)));
            }

            errorCode = -1;

            // Passing the current token as the previous one means authenticate does not accept it
            // back and requests a new token.
            if (accessToken == string.Empty || DateTime.UtcNow >= accessTokenExpiresAt)
            {
                if (!authenticate(accessToken))
                {
                    errorCode = -44112;
                    return null;
                }
            }

            for (int attempt = 0; attempt < 2; attempt++)
            {
                SOLNOTEC.Support.SOLNOTECHttp session = http;
                if (session == null)
                {
                    return null;
                }

                int status;
                JObject json;
                // The token used for this attempt is saved, so a refresh below can see whether
                // another thread has already replaced it.
                string usedToken = accessToken;
                string response;
                bool answered;
                string noAnswerReason;

                lock (httpLock)
                {
                    // GET goes through getString. Other methods send the body, or "{}" when there
                    // is none.
                    response = method == "GET" ?
                        session.getString(path, 1) :
                        session.sendString(method, path, body == null ? "{}" : body.ToString(Newtonsoft.Json.Formatting.None), null, "close");
                    answered = session.Answered;
                    status = session.Status;
                    noAnswerReason = session.NoAnswerReason;
                }

                if (!answered)
                {
                    if (onConsole != null)
                    {
                        onConsole("Request " + path + " noAnswer:" + noAnswerReason);
                    }

                    errorCode = -1;
                    return null;
                }

                json = this.parseJson(response);
                // A body that is not JSON makes errorCode the HTTP status. For example, a 200 HTML
                // page gives errorCode 200, which is not 0, so the request fails.
                errorCode = json == null ? status : OmadaJson.getInt(json, "errorCode", -1);

                if (errorCode == 0)
                {
                    return json;
                }

                if (onConsole != null)
                {
                    onConsole(string.Format("Omada API request rejected path:{0} httpStatus:{1} errorCode:{2} message:{3}", path, status, errorCode, OmadaJson.getString(json, "msg", string.Empty)));
                }

                // Parsed as (not 401 and not an auth error) or second attempt. Other failures
                // return at once, and an auth failure on the retry is not retried again.
                if (status != 401 && !authErrors.Contains(errorCode) || attempt > 0)
                {
                    return null;
                }

                if (!authenticate(usedToken))
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null for a null, empty or non-JSON response instead of throwing, so callers
        /// treat a bad body like a missing field.
        /// </summary>
        private JObject parseJson(string response)
        {
            if (onConsole != null)
            {
                onConsole("ParseJson bytes:" + (response == null ? 0 : response.Length));
            }

            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            try
            {
                return JObject.Parse(response);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Sets PoE on one port through PATCH poe-setting, with "poe" 1 or 0. When that fails with
        /// error code -39737, it PATCHes enable-setting with "enable" true and then tries
        /// poe-setting again. On success the local power state is updated and announced right away,
        /// and an immediate poll is asked for. On failure it raises onError, and exceptions go to
        /// onException; neither case is thrown back to the caller.
        /// </summary>
        internal void setPortPower(OmadaPort port, bool enabled)
        {
            if (onConsole != null)
            {
                onConsole(string.Format("SetPortPower device:{0} port:{1} enabled:{2}", port.Device.MAC, port.Index, enabled));
            }

            try
            {
                // The path uses the switch's ApiMac and the port number, not the dictionary key.
                string basePath = string.Format("/openapi/v2/{0}/sites/{1}/switches/{2}/ports/{3}", ControllerId, SiteId, port.Device.ApiMac, port.Index);
                JObject body = new JObject();
                body["poe"] = enabled ? 1 : 0;

                int errorCode;
                JObject response = request("PATCH", basePath + "/poe-setting", body, out errorCode);

                if (response == null && errorCode == -39737)
                {
                    JObject enableBody = new JObject();
                    enableBody["enable"] = true;

                    if (request("PATCH", basePath + "/enable-setting", enableBody, out errorCode) != null)
                    {
                        response = request("PATCH", basePath + "/poe-setting", body, out errorCode);
                    }
                }

                if (response == null)
                {
                    if (onError != null)
                    {
                        onError(string.Format("Omada port power {1} failed for {0} ({2}).", port.Name, enabled ? "on" : "off", errorCode));
                    }

                    return;
                }

                port.setPowered(enabled);

                if (onUpdate != null)
                {
                    onUpdate(port);
                }

                if (pollingTimer != null)
                {
                    pollingTimer.PollNow();
                }
            }
            catch (Exception ex)
            {
                if (onException != null)
                {
                    onException("setPortPower", ex);
                }
            }
        }
        /// <summary>
        /// Restarts one port by starting a cable test on it, with a body listing only that port
        /// number. Returns true when the server accepted the request and asks for a poll then. Any
        /// failure or exception returns false after being reported.
        /// </summary>
        internal bool resetPort(OmadaPort port)
        {
            if (onConsole != null)
            {
                onConsole(string.Format("ResetPort device:{0} port:{1}", port.Device.MAC, port.Index));
            }

            try
            {
                JObject body = new JObject();
                body["ports"] = new JArray(port.Index);

                int errorCode;
                JObject response = request("POST", "/openapi/v2/" + ControllerId + "/sites/" + SiteId + "/switches/" + port.Device.ApiMac + "/cable-test-actions/_start", body, out errorCode);

                if (response == null)
                {
                    if (onError != null)
                    {
                        onError(string.Format("Omada cable-test reset failed for {0} ({1}).", port.Name, errorCode));
                    }

                    return false;
                }

                if (pollingTimer != null)
                {
                    pollingTimer.PollNow();
                }

                return true;
            }
            catch (Exception ex)
            {
                if (onException != null)
                {
                    onException("resetPort", ex);
                }

                return false;
            }
        }

        /// <summary>
        /// Public wrapper that puts "/openapi/v2/{ControllerId}" before the given path, so callers
        /// pass the rest of the path, such as "/sites/..." Token refresh and the retry still apply.
        /// Any failure returns null, and the error code is dropped.
        /// </summary>
        public JObject request(string method, string path, JObject body = null)
        {
            if (onConsole != null)
            {
                onConsole("Request " + method + " " + path);
            }

            int errorCode;
            return request(method, "/openapi/v2/" + ControllerId + path, body, out errorCode);
        }

        /// <summary>
        /// Case-insensitive match of a site's name against the configured Site.
        /// </summary>
        private bool isConfiguredSite(JObject row)
        {
            return string.Equals(OmadaJson.getString(row, "name", string.Empty), Site, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares a site's id with the configured Site,
        /// case-insensitively, so the setting may hold either a site name or a site ID.
        /// </summary>
        private bool isConfiguredSiteId(JObject row)
        {
            return string.Equals(OmadaJson.getString(row, "id", string.Empty), Site, StringComparison.OrdinalIgnoreCase);
        }

    }
}
