/*
 * Runs a client session against a local HTTPS service. Connect posts a JSON registration and reads
 * a session id from the reply. It then opens a WebSocket channel for that session and sends two
 * GET commands: one subscribes to presence and call events, the other asks for the current
 * presence. WebSocket_OnMessage parses each channel message, updates one shared PresenceCallStatus
 * object and raises OnPresenceCallStatusChange with a copy of it. bConnectionActive is set true
 * only at the end of a successful Connect and is cleared by the socket's close handler; Disconnect
 * closes and drops the socket. Nothing is logged until InitLogging() is called.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using WebSocketSharp;

namespace CommunicatorLib
{
    /// <summary>
    /// Events can only arrive after Connect, because the socket and its handlers are created there.
    /// Subscribers are called from inside the socket's message handler.
    /// </summary>
    public class CommunicatorClient
    {
        /// <summary>
        /// Empty until a connect reply supplies session_Id, and cleared when the service returns an
        /// error other than "already connected". It goes into the channel URL and into every API
        /// command's query string.
        /// </summary>
        private string sessionId = "";
        /// <summary>
        /// The POST that opens a session goes here. The API URL below takes each command as
        /// query-string parameters on a GET request.
        /// </summary>
        private string communicatorClientConnectionUrl = "https://localhost.ucclient.net:5506/connect";
        private string communicatorClientApiUrl = "https://localhost.ucclient.net:5506/api";
        
        /// <summary>
        /// Both are replaced as Connect runs; resp only ever holds the reply to the registration
        /// POST.
        /// </summary>
        private WebRequest req;
        private WebResponse resp;

        /// <summary>
        /// Holds the status of the last HTTP reply Connect saw, whether it came as a normal
        /// response or inside a WebException. It is left unchanged when a failure carried no
        /// response.
        /// </summary>
        public HttpStatusCode responseStatusCode = System.Net.HttpStatusCode.OK;
        public string responseDescription = "";

        /// <summary>
        /// Json.NET maps only session_Id from the connect reply and ignores other members. By
        /// default it matches member names regardless of case, so a session_id key also fills it.
        /// </summary>
        public class ConnectResponse
        {
            public string session_Id;
        }

        /// <summary>
        /// Null before the first Connect and after each Disconnect.
        /// </summary>
        private WebSocketSharp.WebSocket webSocket = null;
        /// <summary>
        /// A later failed Connect does not reset this flag; only WebSocket_OnClose clears it.
        /// </summary>
        public bool bConnectionActive = false;

        /// <summary>
        /// presenceStatus is either "offline" or a lower-cased status from a presence event.
        /// callStatus is always one of "idle", "incomingcall" or "oncall".
        /// </summary>
        public class PresenceCallStatus
        {
            public string presenceStatus;
            public string callStatus;
        }

        /// <summary>
        /// The one instance shared by Connect, which resets it, and by the message handler, which
        /// changes it before each event.
        /// </summary>
        private PresenceCallStatus presenceCallStatus = new PresenceCallStatus();

        /// <summary>
        /// Copies both strings when constructed, so a handler keeps the values from the moment of
        /// the event even after the client changes its own object.
        /// </summary>
        public class PresenceCallStatusChangeEventArgs : EventArgs
        {
            private PresenceCallStatus m_presenceCallStatus = new PresenceCallStatus();

            public PresenceCallStatusChangeEventArgs(PresenceCallStatus presenceCallStatus)
            {
                m_presenceCallStatus.presenceStatus = presenceCallStatus.presenceStatus;
                m_presenceCallStatus.callStatus = presenceCallStatus.callStatus;
            }
            public PresenceCallStatus presenceCallStatus
            {
                get { return m_presenceCallStatus; }
            }
        }

        /// <summary>
        /// Handlers run synchronously inside WebSocket_OnMessage. An exception thrown by a handler
        /// is caught by that method's catch block, so later messages are still processed.
        /// </summary>
        public delegate void PresenceCallStatusChangeEventHandler(object sender, PresenceCallStatusChangeEventArgs e);
        public event PresenceCallStatusChangeEventHandler OnPresenceCallStatusChange;

        /// <summary>
        /// The null check skips raising the event when no subscriber is attached.
        /// </summary>
        private void RaisePresenceCallStatusChangeEvent()
        {
            WriteToLog("RaisePresenceCallStatusChangeEvent Entry");

            if (OnPresenceCallStatusChange != null)
                OnPresenceCallStatusChange(this, new PresenceCallStatusChangeEventArgs(presenceCallStatus));

            WriteToLog("RaisePresenceCallStatusChangeEvent Exit");
        }

        /// <summary>
        /// Registers with the service, opens the channel and subscribes to events. Returns true
        /// only if every step succeeds, or if the service answers "already connected" and the later
        /// steps succeed. Exceptions other than WebException in the registration step are not
        /// caught here and reach the caller.
        /// </summary>
        public bool Connect()
        {
            bool returnValue = true;

            WriteToLog("Connect Entry");

            // Resets the shared status first, so a reconnect starts from offline/idle even if the
            // previous session left a call open.
            presenceCallStatus.presenceStatus = "offline";
            presenceCallStatus.callStatus = "idle";

            try
            { 
                // Create the web request  
                req = WebRequest.Create(communicatorClientConnectionUrl);
                if (req == null)
                {
                    returnValue = false;
                    // Each goto skips the WebSocket and subscription steps and goes straight to
                    // the exit logging, leaving bConnectionActive as it was.
                    goto CompletedConnect;
                }

                // Add content type header  
                req.ContentType = "application/json;";

                // Add method type POST  
                req.Method = "POST";

                // Add JSON POST parameters
                string strJsonPostMessage = @"{""uuid"":""00000000-0000-0000-0000-000000000000"",""version"":""1.0"",""usb_headset"":""false"",""localized_strings"":{""en"":{""name"":""Lorrenex Connect Add-in"",""description"":""Add-in to interface with Lorrenex Connect software and devices."",""vendor"":""Lorrenex Pty Ltd""}}}";
                // ContentLength must be set from this byte count before GetRequestStream is
                // called, since the body length is fixed at that point.
                byte[] byteArray = Encoding.ASCII.GetBytes(strJsonPostMessage);
                if (byteArray == null)
                {
                    returnValue = false;
                    goto CompletedConnect;
                }

                // Show size of byte array
                req.ContentLength = byteArray.Length;

                // Get the stream
                Stream dataStream = req.GetRequestStream();
                if (dataStream == null)
                {
                    returnValue = false;
                    goto CompletedConnect;
                }

                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Close();

                // For a non-success HTTP status, GetResponse throws WebException. That is how an
                // "already connected" reply reaches the catch block below.
                resp = req.GetResponse();
                if (resp == null)
                {
                    returnValue = false;
                    goto CompletedConnect;
                }

                this.responseStatusCode = ((HttpWebResponse)resp).StatusCode;
                this.responseDescription = ((HttpWebResponse)resp).StatusDescription;

                Stream s = resp.GetResponseStream();
                StreamReader sr = new StreamReader(s);
                if (sr == null)
                {
                    returnValue = false;
                    goto CompletedConnect;
                }

                var apiResponse = JsonConvert.DeserializeObject<ConnectResponse>(sr.ReadToEnd().Trim());

                // If the reply has no session_Id, sessionId becomes null. The channel step is then
                // skipped, but the API commands are still sent.
                this.sessionId = apiResponse.session_Id;

                resp.Close();
                s.Close();
                sr.Close();
            }
            catch (WebException webException)
            {
                returnValue = false;

                // A failure with no reply, such as a refused connection, leaves the status fields
                // and sessionId unchanged.
                if (webException.Response != null)
                {
                    this.responseStatusCode = ((HttpWebResponse)webException.Response).StatusCode;
                    this.responseDescription = ((HttpWebResponse)webException.Response).StatusDescription;

                    // Example: a second Connect on the same client gets an error reply described
                    // as "Already Connected". The lower-cased text matches, so the call counts as
                    // success and keeps the sessionId from the first call. The channel URL is then
                    // unchanged and the existing socket is reused.
                    if (this.responseDescription.ToLower() != "already connected")
                    {
                        this.sessionId = "";
                    }
                    else // already connected second time
                    {
                       returnValue = true;
                    }
                }
            }

            if (returnValue)
            {
                // connected to UC Communicator, so connect to websocket to listen for events

                // initiate event subscription and websocket connection

                try
                {
                    // With no session id, no socket is opened, though the two commands below are
                    // still sent.
                    if (!String.IsNullOrEmpty(this.sessionId ))
                    {
                        String strUrl;
                        strUrl = "wss://localhost.ucclient.net:5506/channel?session_id=" + this.sessionId;

                        // The socket is reused across Connect calls for the same session until
                        // Disconnect sets it to null; a new session gets a new socket. Handlers
                        // are added once, to the socket they were made for.
                        if (this.webSocket == null || this.webSocket.Url.ToString() != strUrl)
                        {
                            this.webSocket = new WebSocketSharp.WebSocket(strUrl);
                            this.webSocket.OnOpen += new EventHandler(WebSocket_OnOpen);
                            this.webSocket.OnMessage += new EventHandler<MessageEventArgs>(WebSocket_OnMessage);
                            this.webSocket.OnError += new EventHandler<WebSocketSharp.ErrorEventArgs>(WebSocket_OnError);
                            this.webSocket.OnClose += new EventHandler<CloseEventArgs>(WebSocket_OnClose);
                        }

                        // Called on every Connect, including when the socket is reused. Exceptions
                        // from it fall to the outer catch and fail the connect without a log
                        // entry.
                        this.webSocket.Connect();
                    }

                    // start event notifications
                    try
                    {
                        // Each of the two requests below can block for its 30000 ms timeout, so
                        // this part of Connect can take about 60 s in total. A timeout is the
                        // client's usual reply and does not fail the connect.
                        req = WebRequest.Create(communicatorClientApiUrl + @"?session_id=" + this.sessionId + @"&cmd=SubscribeEvents&events=PresenceChanges,Calls");
                        // This command asks the service to push presence and call notifications
                        // over the channel for this session.
                        if (req == null)
                        {
                            returnValue = false;
                            goto CompletedConnect;
                        }

                        // Add content type header  
                        req.ContentType = "application/json";
                        // Add method type GET  
                        req.Method = "GET";
                        // Set timeout
                        req.Timeout = 30000; // Although I expect a response to this requests
                                             // the server does not send a response so the
                                             //connection will just have to timeout.
                        try
                        {
                            // The reply body is never read; closing it releases the connection.
                            // The filter ignores only timeouts. Any other WebException, such as a
                            // refused connection, goes to the catch below and fails Connect.
                            req.GetResponse().Close();
                        }
                        catch (WebException timeout) when (timeout.Status == WebExceptionStatus.Timeout)
                        {
                        }

                        // request a responses to this command from the server from start-up
                        req = WebRequest.Create(communicatorClientApiUrl + @"?session_id=" + this.sessionId + @"&cmd=RequestContactPresence&id=0");
                        // This command asks for the presence of contact id 0. That is the only id
                        // the presence branch of WebSocket_OnMessage acts on, so the current
                        // status arrives as an ordinary presence event.
                        if (req == null)
                        {
                            returnValue = false;
                            goto CompletedConnect;
                        }

                        // Add content type header  
                        req.ContentType = "application/json";
                        // Add method type GET  
                        req.Method = "GET";
                        // Set timeout
                        req.Timeout = 30000; // Although I expect a response to this requests
                                             // the server does not send a response so the
                                             //connection will just have to timeout.

                        try
                        {
                            req.GetResponse().Close();
                        }
                        catch (WebException timeout) when (timeout.Status == WebExceptionStatus.Timeout)
                        {
                        }
                    }
                    catch (Exception e)
                    {
                        // Covers every non-timeout failure of the two commands. It logs the
                        // failure and makes Connect return false.
                        WriteToLog("Subscription failed: " + e.Message);
                        returnValue = false;
                    }
                }
                catch (Exception e)
                {
                    returnValue = false;
                }

                if (returnValue)
                {
                    // The flag is set only here, after the socket and both commands have
                    // succeeded.
                    this.bConnectionActive = true;
                }
            }

// Each goto and each normal path ends here, so the exit lines log the final flag and result
// together.
CompletedConnect:

            WriteToLog("bConnectionActive: " + this.bConnectionActive.ToString());
            WriteToLog("Connect Exit: " + returnValue.ToString());

            return returnValue;
        }

        /// <summary>
        /// Closes and forgets the socket, so the next Connect builds a new one. It sends no API
        /// command and leaves sessionId as it is. bConnectionActive is cleared only if the socket
        /// raises its close event.
        /// </summary>
        public void Disconnect()
        {
            WriteToLog("Disconnect Entry");

            try
            {
                // Disconnect the browser and event subscriptions
                if (this.webSocket != null)
                    this.webSocket.Close();
                // The field is also set to null when Close throws, so a socket is never reused
                // after a Disconnect.
                this.webSocket = null;
            }
            catch (Exception e)
            {
                this.webSocket = null;
            }
            
            WriteToLog("Disconnect Exit");
        }

        private void WebSocket_OnOpen(object sender, EventArgs e)
        {
            WriteToLog("WebSocket_OnOpen Entry");
            WriteToLog("WebSocket_OnOpen Exit");
        }

        /// <summary>
        /// Logs entry and exit only; the error details in e are not recorded.
        /// </summary>
        private void WebSocket_OnError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            WriteToLog("WebSocket_OnError Entry");
            WriteToLog("WebSocket_OnError Exit");
        }

        /// <summary>
        /// Expects JSON with a "notification" object holding "event" and, for most events,
        /// "parameters". Example:
        /// {"notification":{"event":"presence","parameters":{"id":"0","PresenceStatus":"Available"}}}
        /// sets presenceStatus to "available" and raises the event. Non-JSON text or a missing key
        /// throws, and the message is dropped after its data is logged.
        /// </summary>
        private void WebSocket_OnMessage(object sender, MessageEventArgs e)
        {
            WriteToLog("WebSocket_OnMessage Entry");
            WriteToLog("Message e.Data: " + e.Data);

            try
            {
                JObject dataObject = JObject.Parse(e.Data);
                
                // The nested object is parsed again from its text. A missing key yields null from
                // the indexer, so calling ToString on it throws and ends processing of this
                // message.
                dataObject = JObject.Parse(dataObject["notification"].ToString());
                var eventValue = dataObject["event"].ToString();
                WriteToLog("eventValue: " + eventValue);

                if (!String.IsNullOrEmpty(eventValue))
                {
                    WriteToLog("Notification event received: " + eventValue);

                    // Event names are compared in lower case, so "Presence" and "presence" both
                    // match.
                    if (eventValue.ToLower()  == "presence")
                    {
                        WriteToLog("Presence event received");

                        dataObject = JObject.Parse(dataObject["parameters"].ToString());

                        var userPresenceStatus = dataObject["PresenceStatus"].ToString();
                        var userPresenceId = dataObject["id"].ToString();

                        // Only id "0" changes the status; presence for any other id is logged as
                        // received and otherwise ignored.
                        if (!String.IsNullOrEmpty(userPresenceStatus) && userPresenceId == "0")
                        {
                            this.presenceCallStatus.presenceStatus = userPresenceStatus.ToLower();
                            WriteToLog("presenceStatus: " + this.presenceCallStatus.presenceStatus);
                            WriteToLog("callStatus: " + this.presenceCallStatus.callStatus);
                            WriteToLog("Rasing presence event to Lorrenex Connect");
                            this.RaisePresenceCallStatusChangeEvent();
                        }
                    }

                    else if (eventValue.ToLower() == "newcall")
                    {
                        WriteToLog("New call event received");

                        dataObject = JObject.Parse(dataObject["parameters"].ToString());

                        var direction = dataObject["direction"].ToString();
                        if (!String.IsNullOrEmpty(direction ))
                        {
                        }
                    }
                    else if (eventValue.ToLower() == "callstate")
                    {
                        WriteToLog("Call state change event received");

                        dataObject = JObject.Parse(dataObject["parameters"].ToString());
                        var direction = dataObject["direction"].ToString();
                        var state = dataObject["state"].ToString();
                        // incoming call universal
                        if (direction == "incoming" && state == "ringing")
                        {
                            this.presenceCallStatus.callStatus = "incomingcall";
                            WriteToLog("presenceStatus: " + this.presenceCallStatus.presenceStatus);
                            WriteToLog("callStatus: " + this.presenceCallStatus.callStatus);
                            WriteToLog("Raising incoming call status to Lorrenex Connect");
                            this.RaisePresenceCallStatusChangeEvent();
                        }

                        // call in progress
                        if ((direction == "incoming" && state == "open") ||
                            (direction == "outgoing" && state != "closed"))
                        {
                            this.presenceCallStatus.callStatus = "oncall";
                            System.Console.WriteLine("presenceStatus: " + this.presenceCallStatus.presenceStatus);
                            System.Console.WriteLine("callStatus: " + this.presenceCallStatus.callStatus);
                            WriteToLog("Raising on call status to Lorrenex Connect");
                            this.RaisePresenceCallStatusChangeEvent();
                        }

                        // call terminated
                        if (state == "closed")
                        {
                            this.presenceCallStatus.callStatus = "idle";
                            System.Console.WriteLine("presenceStatus: " + this.presenceCallStatus.presenceStatus);
                            System.Console.WriteLine("callStatus: " + this.presenceCallStatus.callStatus);
                            WriteToLog("Raising idle call status to Lorrenex Connect");
                            this.RaisePresenceCallStatusChangeEvent();
                        }
                    }

                    // sign out event notification
                    else if (eventValue.ToLower() == "signedout")
                    {
                        WriteToLog("Signed out event received");

                        // Returns both fields to the same state Connect starts from.
                        this.presenceCallStatus.presenceStatus = "offline";
                        this.presenceCallStatus.callStatus = "idle";
                        WriteToLog("presenceStatus: " + this.presenceCallStatus.presenceStatus);
                        WriteToLog("callStatus: " + this.presenceCallStatus.callStatus);
                        WriteToLog("Raising signed out event to Lorrenex Connect");
                        this.RaisePresenceCallStatusChangeEvent();
                    }
                }
            }
            catch (Exception ex )
            { }

            WriteToLog("WebSocket_OnMessage Exit");
        }

        private void WebSocket_OnClose(object sender, CloseEventArgs e)
        {
            WriteToLog("WebSocket_OnClose Entry");

            // Because only this handler clears the flag, it stays true until the socket reports a
            // close.
            this.bConnectionActive = false;

            WriteToLog("WebSocket_OnClose Exit");
        }

        /// <summary>
        /// Logging starts off. Once the public InitLogging() turns it on, nothing in this class
        /// turns it off again.
        /// </summary>
        private bool bLoggingEnabled = false;
        private string strUserAppDir = "";
        private string strUserLorrenexConnectDir = "";
        private string strLogFile = "";

        /// <summary>
        /// Turns logging on and prepares the folder and file without deleting an existing log, so
        /// entries build up across runs.
        /// </summary>
        public void InitLogging()
        {
            this.bLoggingEnabled = true;
            InitLogging(false);
        }

        /// <summary>
        /// Builds the folder path under the roaming ApplicationData folder with backslash
        /// separators and creates the folder if needed. If the log file is missing, it creates it
        /// with a header line. With bDeleteExistingLogFile true, the old file is deleted first;
        /// both callers shown pass false. IO errors are caught and ignored.
        /// </summary>
        private void InitLogging(bool bDeleteExistingLogFile)
        {
            if (!this.bLoggingEnabled)
                return;

            strUserAppDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            strUserLorrenexConnectDir = strUserAppDir + @"\LorrenexConnect";

            try
            {
                // check LorrenexConnect directory already exists
                if (!System.IO.Directory.Exists(strUserLorrenexConnectDir))
                {
                    System.IO.Directory.CreateDirectory(strUserLorrenexConnectDir);
                }

                // check to see if log file already exist
                strLogFile = strUserLorrenexConnectDir + @"\dbglog_communicatorlib.txt";

                if (bDeleteExistingLogFile)
                { 
                    if (System.IO.File.Exists(strLogFile))
                    {
                        System.IO.File.Delete(strLogFile);
                    }
                }

                if (!System.IO.File.Exists(strLogFile))
                {
                    // File.Create returns an open stream. Closing it at once frees the handle so
                    // that AppendAllText can open the file.
                    System.IO.File.Create(strLogFile).Close();

                    System.IO.File.AppendAllText(strLogFile, "Debug Log written by Broadsoft UC Communicator Integration Library:");
                    System.IO.File.AppendAllText(strLogFile, System.Environment.NewLine);
                }
            }
            catch (Exception ex)
            {}
        }

        /// <summary>
        /// Calls InitLogging before each entry, so the folder and file are created again if they
        /// were removed between writes. All exceptions are caught, so logging never interrupts the
        /// caller.
        /// </summary>
        private void WriteToLog(string logText)
        {
            if (!this.bLoggingEnabled)
                return;

            // catch all exceptions
            try
            {
                // re-create the directory, and if necessary, the file in case an external program or mistake has removed it
                InitLogging(false);

                // The timestamp uses the invariant culture: month/day/year, a 24-hour clock with
                // milliseconds, then four spaces. The text and a newline follow as separate
                // appends.
                System.IO.File.AppendAllText(strLogFile, System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.fff", System.Globalization.DateTimeFormatInfo.InvariantInfo) + @"    ");
                System.IO.File.AppendAllText(strLogFile, logText);
                System.IO.File.AppendAllText(strLogFile, System.Environment.NewLine);
            }
            catch (Exception ex)
            {}
        }
    }
}
