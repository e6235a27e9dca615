/*
 * Links a local named-pipe client to a server session from the PELMEDEX.IceLib library.
 * AnalyzeReceivedData parses strings read from the pipe as JSON commands. Each command either
 * connects the session with the received settings, disconnects it, reports the current presence,
 * or closes the hosting form. After a connect succeeds, the user's status and the interaction
 * alerts are watched. Their events and the presence command derive a status text and pass it to
 * SetOutlookStatus, which maps it to a small set of labels and writes the label back over the pipe
 * as JSON. The handlers share szUserId, bCallRinging and szPresenceStatus.
 */
using System;
using System.Linq;
using System.Threading;
using System.IO.Pipes;
using System.Security.Principal;

using Newtonsoft.Json;

using Clifton.Core.Pipes;

using PELMEDEX.IceLib.Interactions;
using PELMEDEX.IceLib.People;
using PELMEDEX.IceLib.Connection;

namespace BelmeRa
{
    /// <summary>
    /// JSON command read from the pipe. Json.NET calls this parameterless constructor and then
    /// fills only the fields present in the text, so any field missing from the JSON keeps the
    /// default set here.
    /// </summary>
    public class LorrenexPureConnectCommand
    {
        public bool bCmdConnect;

        public bool bCmdDisconnect;

        public bool bCmdGetCurrentPresence;

        public bool bCmdExitApp;

        /// <summary>
        /// Read only when bCmdConnect is set, and then copied into the interface's own fields
        /// before connecting.
        /// </summary>
        public string szServerName;

        /// <summary>
        /// Kept as text and parsed to a number only at connect time.
        /// </summary>
        public string szPort;

        public bool bUseWindowsAuthentication;

        public string szUsername;

        public string szPassword;

        public LorrenexPureConnectCommand() 
        {
            bCmdConnect = false;

            bCmdDisconnect = false;

            bCmdGetCurrentPresence = false;

            bCmdExitApp = false;

            szServerName = "";

            szPort = "";

            bUseWindowsAuthentication = false;

            szUsername = "";

            szPassword = "";
        }
    }

    /// <summary>
    /// JSON reply written to the pipe; the field names become the JSON property names.
    /// SendResponseToClient sets bCmdConnect along with the outcome and the error text.
    /// SendCurrentPresence sets bCmdCurrentPresence along with the mapped status. Every other field
    /// keeps its default.
    /// </summary>
    public class LorrenexPureConnectResponse
    {
        public bool bCmdConnect;

        public bool bCmdDisconnect;

        public bool bCmdCurrentPresence;

        public bool bCmdExitApp;

        public bool bStatusSuccess;

        public string szErrorMessage;

        public string szPresenceStatus;

        public LorrenexPureConnectResponse()
        {
            bCmdConnect = false;

            bCmdDisconnect = false;

            bCmdCurrentPresence = false;

            bCmdExitApp = false;

            bStatusSuccess = false;

            szErrorMessage = "";

            szPresenceStatus = "";
        }
    }

    /// <summary>
    /// Created once by the form. The constructor only builds the session objects; Initialize must
    /// be called afterwards to open the pipe.
    /// </summary>
    public class LorrenexPureConnectInterface
    {
        private bool bLogging;

        /// <summary>
        /// Null until ConnectPipe runs, and null again after Close or after PipeClosed fires.
        /// SendString checks it before every write.
        /// </summary>
        private ClientPipe ThePipe;

        /// <summary>
        /// Starts signalled so that the first SetOutlookStatus call goes through. Each wait lets one
        /// call through and resets it at once, while that status is mapped and sent.
        /// </summary>
        internal EventWaitHandle writeGate = new EventWaitHandle(true, EventResetMode.AutoReset);

        /// <summary>
        /// Settings from the last connect command. They keep their values after a disconnect.
        /// </summary>
        private string szServerName = "";

        private string szServerPort = "";

        private string szUsername = "";

        private string szPassword = "";

        /// <summary>
        /// Filled from the session once the connection is up. While it is empty, the status
        /// handler, the alert re-check and GetCurrentPresence send nothing.
        /// </summary>
        private string szUserId = "";

        private bool bUseWindowsAuthentication;

        private Session _Session
        {
            get
            {
                return _m_Session;
            }
            set
            {
                _m_Session = value;
            }
        }

        /// <summary>
        /// Assigning a list moves the change handler from the old list to the new one. A replaced
        /// list therefore stops reporting, and there is never more than one subscription.
        /// </summary>
        private UserStatusList _UserStatusList
        {
            get
            {
                return _m_UserStatusList;
            }
            set
            {
                if (_m_UserStatusList != null)
                {
                    _m_UserStatusList.WatchedObjectsChanged -= new EventHandler<WatchedObjectsEventArgs<UserStatusProperty>>(_UserStatusList_WatchedObjectsChanged);
                }

                _m_UserStatusList = value;

                if (_m_UserStatusList != null)
                {
                    _m_UserStatusList.WatchedObjectsChanged += new EventHandler<WatchedObjectsEventArgs<UserStatusProperty>>(_UserStatusList_WatchedObjectsChanged);
                }
            }
        }

        private PeopleManager _PeopleManager
        {
            get
            {
                return _m_PeopleManager;
            }
            set
            {
                _m_PeopleManager = value;
            }
        }

        private InteractionsManager _InteractionsManager;

        private InteractionAlerting _InteractionAlerting;

        private Session _m_Session;

        private UserStatusList _m_UserStatusList;

        private PeopleManager _m_PeopleManager;

        /// <summary>
        /// True between a ringing alert and the removal of an alert. While it is set, status-list
        /// changes for a logged-in user are not forwarded, so the on-call status stays in place.
        /// </summary>
        private bool bCallRinging;

        private BelmeRaForm _theForm;

        /// <summary>
        /// Last status text derived from the server, before mapping. It is empty when the status
        /// message was blank.
        /// </summary>
        internal string szPresenceStatus = "";

        public LorrenexPureConnectInterface(BelmeRaForm form)
        {
            _theForm = form;

            // Setting the properties to null first means the setter finds no old list to detach
            // from when the real objects are assigned below.
            _Session = null;

            _PeopleManager = null;

            _UserStatusList = null;

            // The managers and watch lists below are all bound to this one Session object. Connect
            // and disconnect reuse it for the lifetime of the interface.
            _Session = new Session();

            _PeopleManager = PeopleManager.GetInstance(_Session);

            _UserStatusList = new UserStatusList(_PeopleManager);

            _InteractionsManager = InteractionsManager.GetInstance(_Session);

            _InteractionAlerting = new InteractionAlerting(_InteractionsManager);

            // Alerts arrive only after StartWatchingAsync is called on a successful connect.
            _InteractionAlerting.AlertReceived += new EventHandler<PELMEDEX.IceLib.Interactions.InteractionAlertingEventArgs>(InteractionAlerting_AlertReceived);
        }

        public void Initialize()
        {
            LogThis("Starting initialization of pipe interface");

            // Once a pipe object exists this does nothing, even if its earlier Connect call
            // failed.
            if (ThePipe == null)
            {
                ConnectPipe();
            }

            LogThis("Ending initialization of pipe interface");
        }

        public void Close()
        {
            LogThis("Starting pipe closure");

            if (ThePipe != null)
            {
                ThePipe.Close();

                ThePipe = null;
            }

            LogThis("Ending pipe closure");
        }

        private void ConnectPipe()
        {
            LogThis("Starting pipe connection");

            try
            {
                // The "." server name is the local machine, so this reaches a pipe of that name on
                // the same computer.
                ThePipe = new ClientPipe("LorrenexPureConnectPipe", ".", p => p.StartStringReaderAsync());

                // Both handlers are attached before Connect is called, so no message or closure
                // can arrive unobserved.
                ThePipe.DataReceived += ThePipe_DataReceived;

                ThePipe.PipeClosed += ThePipe_PipeClosed;

                ThePipe.Connect(10000);
            }
            catch(Exception ex) 
            {
                // A failure is only logged; no error is reported to the form.
                LogThis("Exception communicating with pipe: " + ex.Message);
            }

            LogThis("Ending pipe connection");
        }

        private void ThePipe_DataReceived(object sender, PipeEventArgs e)
        {
            LogThis("Starting data receipt");

            AnalyzeReceivedData(e.String);

            LogThis("Ending data receipt");
        }

        private void ThePipe_PipeClosed(object sender, EventArgs e)
        {
            LogThis("Starting pipe closed");

            // Dropping the reference makes later SendString calls skip the write rather than use a
            // closed pipe.
            ThePipe = null;

            LogThis("Ending pipe closed");
        }

        private void SendString(string message)
        {
            LogThis("Starting sending data");

            try
            {
                // With no pipe, the message is dropped silently.
                if (ThePipe != null)
                {
                    ThePipe.WriteString(message);
                }
            }
            catch(Exception ex) 
            {
                LogThis("Exception sending data: " + ex.Message);
            }

            LogThis("Ending sending data");
        }

        public void AnalyzeReceivedData(string receivedCommand)
        {
            LogThis("Starting command analysis");

            LogThis("Analyzing received command");

            try
            {
                // Null or empty strings are ignored.
                if (!String.IsNullOrEmpty(receivedCommand))
                {
                    LorrenexPureConnectCommand pureConnectCommand = JsonConvert.DeserializeObject<LorrenexPureConnectCommand>(receivedCommand);

                    // Only the first set flag is acted on, in the order connect, disconnect,
                    // presence, exit. For example, a command with both bCmdConnect and bCmdExitApp
                    // set only connects.
                    if (pureConnectCommand.bCmdConnect)
                    {
                        szServerName = pureConnectCommand.szServerName;

                        szServerPort = pureConnectCommand.szPort;

                        bUseWindowsAuthentication = pureConnectCommand.bUseWindowsAuthentication;

                        szUsername = pureConnectCommand.szUsername;

                        szPassword = pureConnectCommand.szPassword;

                        // The password is left out of this log line.
                        LogThis("Connect details for PureConnect: " + szServerName + "," + szServerPort + "," + string.Format("use Windows Authentication {0}", bUseWindowsAuthentication) + "," + szUsername);

                        // Works from the fields just stored, not from the command object.
                        ConnectPureConnect();
                    }
                    else if (pureConnectCommand.bCmdDisconnect)
                    {
                        LogThis("Disconnect Command");

                        Disconnect();
                    }
                    else if (pureConnectCommand.bCmdGetCurrentPresence)
                    {
                        LogThis("Get Current Presence Command");

                        GetCurrentPresence();
                    }
                    else if (pureConnectCommand.bCmdExitApp)
                    {
                        LogThis("Exit App Command");

                        // Closes the form, whose closing handler then closes this pipe.
                        _theForm.CloseExtensionApplication();
                    }
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON, and any failure thrown by the called methods, ends up here and
                // is only logged. No reply is sent.
                LogThis("Exception analyzing command: " + ex.Message);
            }

            LogThis("Ending command analysis");
        }

        private void ConnectPureConnect()
        {
            LogThis("Starting connection to PureConnect");

            try
            {
                int portNumber;

                bool convertSuccess = int.TryParse(szServerPort, out portNumber);

                // A port that is not a whole number, such as an empty string, becomes 0.
                if (convertSuccess == false)
                {
                    portNumber = 0;
                }

                SessionSettings sessionSettings = new SessionSettings();

                HostSettings hostsettings = new HostSettings();

                hostsettings.HostEndpoint = new HostEndpoint(szServerName, portNumber);

                AuthSettings authsettings;

                if (bUseWindowsAuthentication)
                {
                    // Windows authentication uses the current logon and ignores the stored
                    // username and password.
                    authsettings = new WindowsAuthSettings();
                }
                else
                {
                    authsettings = new ICAuthSettings(szUsername, szPassword);
                }

                StationSettings stationsettings = new StationlessSettings();

                LogThis("About to begin asynchronous connection to PureConnect");

                // ConnectAsync returns at once, and the lambda runs later when the attempt
                // finishes. The success reply and the watcher setup therefore happen inside the
                // lambda, not in this method.
                _Session.ConnectAsync(sessionSettings, hostsettings, authsettings, stationsettings, (o, e) =>
                {
                    LogThis("Starting asynchronous connection to PureConnect");

                    try
                    {
                        if (e.Error != null)
                        {
                            LogThis("Exception on callback of asynchronous connection to PureConnect: " + e.Error.GetType().ToString() + ":" + e.Error.Message);

                            // The error text is sent back so the client learns why the connect
                            // failed.
                            SendResponseToClient(false, e.Error.Message);

                            LogThis("Ending asynchronous connection to PureConnect");

                            return;
                        }

                        // If there was no error but the state is not Up, the callback ends without
                        // sending any reply.
                        if (_Session.ConnectionState == ConnectionState.Up)
                        {
                            LogThis("Connection up");

                            // The success reply goes out before the user id is checked. The client
                            // is told it is connected even if watching is then skipped.
                            SendResponseToClient(true, "");

                            // Every later status lookup uses this id.
                            szUserId = _Session.UserId;

                            LogThis("UserId: " + szUserId);

                            if (String.IsNullOrEmpty(szUserId))
                            {
                                LogThis("Empty userid - quiting");

                                LogThis("Ending asynchronous connection to PureConnect");

                                return;
                            }

                            // The result is only logged here; the watch below starts whether or
                            // not a status was found.
                            UserStatus userStatus = _UserStatusList.GetUserStatus(szUserId);

                            if (userStatus == null)
                            {
                                LogThis("Null user status from user status list - quiting");
                            }
                            else
                            {
                                LogThis("UserId from user status: " + userStatus.UserId);

                                LogThis("LoggedIn: " + userStatus.LoggedIn.ToString());
                            }

                            LogThis("Calling user status list StartWatchingAsync");

                            // The completion callback is empty. Status changes arrive through
                            // WatchedObjectsChanged, which the _UserStatusList setter has already
                            // wired up.
                            _UserStatusList.StartWatchingAsync(new string[] { szUserId }, (a, b) =>
                            {
                            }, null);

                            LogThis("Called user status list StartWatchingAsync");

                            // This callback only logs the alerts that exist when watching starts.
                            // New alerts go to InteractionAlerting_AlertReceived.
                            _InteractionAlerting.StartWatchingAsync((x, y) =>
                            {
                                LogThis("Starting interaction alerting StartWatchingAsync callback");

                                if (y.Error != null)
                                {
                                    LogThis("Exception on interaction alerting StartWatchingAsync callback: " + y.Error.Message);
                                }
                                else
                                {
                                    LogThis("Initial interaction alerting details");

                                    foreach (InteractionAlertingDetails iad in y.AlertingDetails)
                                    {
                                        LogThis(iad.ToString());
                                    }
                                }

                                LogThis("Ending interaction alerting StartWatchingAsync callback");
                            }, null);
                        }
                    }
                    catch (Exception se)
                    {
                        LogThis("Exception on callback of asynchronous connection to PureConnect: " + se.Message);
                    }

                    LogThis("Ending asynchronous connection to PureConnect");
                }, null );
            }
            catch (Exception se)
            {
                // Failures thrown before ConnectAsync returns are reported to the client as a
                // failed connect. Failures inside the callback are only logged.
                LogThis("Exception connecting to PureConnect: " + se.Message);

                SendResponseToClient(false, se.Message);
            }

            LogThis("Ending connection to PureConnect");
        }

        /// <summary>
        /// Ignores the event's own data and re-reads the whole status for szUserId before
        /// forwarding it. For example, a user who is logged in, with no call ringing, OnPhone false
        /// and message "Meeting" produces SetOutlookStatus("Meeting", false), which maps to "back
        /// in 30".
        /// </summary>
        private void _UserStatusList_WatchedObjectsChanged(object sender, PELMEDEX.IceLib.People.WatchedObjectsEventArgs<PELMEDEX.IceLib.People.UserStatusProperty> e)
        {
            LogThis("Starting _UserStatusList_WatchedObjectsChanged");

            try
            {
                if (String.IsNullOrEmpty(szUserId))
                {
                    LogThis("Empty userid - quiting");

                    LogThis("Ending _UserStatusList_WatchedObjectsChanged");

                    return;
                }

                UserStatus userStatus = _UserStatusList.GetUserStatus(szUserId);

                if (userStatus == null)
                {
                    LogThis("Null user status from user status list - quiting");

                    LogThis("Ending _UserStatusList_WatchedObjectsChanged");

                    return;
                }

                LogThis("UserId from user status: " + userStatus.UserId);

                LogThis("LoggedIn: " + userStatus.LoggedIn.ToString());

                LogThis("OnPhone: " + userStatus.OnPhone.ToString());

                StatusMessageDetails statusMessageDetails = userStatus.StatusMessageDetails;

                // A missing status message ends the handler before the logged-in check, so in that
                // case even a logout is not forwarded.
                if (statusMessageDetails == null)
                {
                    LogThis("Null status message details");

                    LogThis("Ending _UserStatusList_WatchedObjectsChanged");

                    return;
                }

                LogThis("IsAcdStatus: " + statusMessageDetails.IsAcdStatus.ToString());

                LogThis("IsAfterCallWorkStatus: " + statusMessageDetails.IsAfterCallWorkStatus.ToString());

                LogThis("IsAllowFollowUpStatus: " + statusMessageDetails.IsAllowFollowUpStatus.ToString());

                LogThis("IsDoNotDisturbStatus: " + statusMessageDetails.IsDoNotDisturbStatus.ToString());

                LogThis("IsFollowMeStatus: " + statusMessageDetails.IsFollowMeStatus.ToString());

                LogThis("IsForwardStatus: " + statusMessageDetails.IsForwardStatus.ToString());

                LogThis("IsPersistentStatus: " + statusMessageDetails.IsPersistentStatus.ToString());

                LogThis("IsSelectableStatus: " + statusMessageDetails.IsSelectableStatus.ToString());

                LogThis("IsValid: " + statusMessageDetails.IsValid.ToString());

                LogThis("MessageText: " + statusMessageDetails.MessageText);

                LogThis("SystemId: " + statusMessageDetails.SystemId.ToString());

                // A logged-out user always gets "Offline", even while a call is ringing. A
                // logged-in user with an empty message gets nothing.
                if (userStatus.LoggedIn == true)
                {
                    if (!bCallRinging)
                    {
                        if (!String.IsNullOrEmpty(statusMessageDetails.MessageText))
                        {
                            szPresenceStatus = statusMessageDetails.MessageText;

                            // OnPhone is passed on, so while the user is on the phone any message
                            // other than "Gone Home" becomes "do not disturb".
                            SetOutlookStatus(szPresenceStatus, userStatus.OnPhone);
                        }
                    }
                }
                else
                {
                    szPresenceStatus = "Offline";

                    SetOutlookStatus(szPresenceStatus,false);
                }
            }
            catch (Exception se)
            {
                LogThis("Exception retrieving user status message details: " + se.Message);
            }

            LogThis("Ending _UserStatusList_WatchedObjectsChanged");
        }

        /// <summary>
        /// Walks the alerts in order, acts on the first one that sends a status, then stops. A
        /// ringing alert sends "On Call", which maps to "on call". A removed alert clears
        /// bCallRinging and re-derives the status the same way GetCurrentPresence does. If that
        /// yields nothing (no user id, no status, or a blank message), the loop moves on to the
        /// next alert. Any other alert action is ignored.
        /// </summary>
        private void InteractionAlerting_AlertReceived(object sender, PELMEDEX.IceLib.Interactions.InteractionAlertingEventArgs e)
        {
            LogThis("Starting InteractionAlerting_AlertReceived");

            LogThis("Starting interaction details");

            try
            {
                foreach(InteractionAlertingDetails iad in e.AlertingDetails)
                {
                    LogThis(iad.ToString());

                    if (iad.AlertAction == InteractionAlertAction.Ringing)
                    {
                        bCallRinging = true;

                        LogThis("Ringing interaction - out of office check w/outlook");

                        szPresenceStatus = "On Call";

                        // Passing isOnCall as false keeps "on call" from being turned into "do not
                        // disturb".
                        SetOutlookStatus(szPresenceStatus,false);

                        break;
                    }
                    else if (iad.AlertAction == InteractionAlertAction.AlertRemoved)
                    {
                        bCallRinging = false;

                        LogThis("Removed alert from interaction - check out of office w/outlook");

                        if (!string.IsNullOrEmpty(szUserId))
                        {
                            UserStatus userStatus = _UserStatusList.GetUserStatus(szUserId);

                            if (userStatus != null)
                            {
                                if (userStatus.LoggedIn)
                                {
                                    if (userStatus.OnPhone)
                                    {
                                        szPresenceStatus = "On Phone";

                                        // Passing true here turns "On Phone" into "do not
                                        // disturb".
                                        SetOutlookStatus(szPresenceStatus,true);

                                        break;
                                    }
                                    else
                                    {
                                        StatusMessageDetails statusMessageDetails = userStatus.StatusMessageDetails;

                                        if (statusMessageDetails != null)
                                        {
                                            LogThis("MessageText: " + statusMessageDetails.MessageText);

                                            if (!String.IsNullOrEmpty(statusMessageDetails.MessageText))
                                            {
                                                szPresenceStatus = statusMessageDetails.MessageText;

                                                SetOutlookStatus(szPresenceStatus,false);
                                                break;
                                            }
                                            else
                                            {
                                                // Clears the saved text but sends nothing.
                                                szPresenceStatus = "";
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    szPresenceStatus = "Offline";

                                    SetOutlookStatus(szPresenceStatus,false);

                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception se)
            {
                LogThis("Exception retrieving interation alert received details: " + se.Message);
            }

            LogThis("Ending InteractionAlerting_AlertReceived");
        }

        private void Disconnect()
        {
            LogThis("Starting perform disconnect");

            try
            {
                // Acts only while the session is up; in any other state the call does nothing.
                // szUserId keeps its value either way.
                if (_Session.ConnectionState == ConnectionState.Up)
                {
                    LogThis("Processing disconnect");

                    if (_UserStatusList != null)
                    {
                        // The watchers stay bound to the session, so the next connect starts
                        // them again.
                        _UserStatusList.StopWatching();
                    }

                    if (_InteractionAlerting != null)
                    {
                        _InteractionAlerting.StopWatching();
                    }

                    _Session.Disconnect();

                    LogThis("Disconnected from PureConnect");
                }
            }
            catch (Exception se)
            {
                LogThis("Exception processing disconnect: " + se.Message);
            }

            LogThis("Ending perform disconnect");
        }

        /// <summary>
        /// Always marks the reply as a connect reply. It is used only to report the outcome of a
        /// connect.
        /// </summary>
        private void SendResponseToClient(bool bStatusSuccess, string szErrorMessage)
        {
            LogThis("Starting SendResponseToClient");

            try
            {
                LorrenexPureConnectResponse pureConnectResponseCommand = new LorrenexPureConnectResponse();

                // This flag tells the client that the reply answers its connect command, not a
                // presence request.
                pureConnectResponseCommand.bCmdConnect = true;

                pureConnectResponseCommand.bStatusSuccess = bStatusSuccess;

                pureConnectResponseCommand.szErrorMessage = szErrorMessage;

                string strjson = JsonConvert.SerializeObject(pureConnectResponseCommand);

                SendString(strjson);
            }
            catch (Exception se)
            {
                LogThis("Exception sending response to PureConnect: " + se.Message);
            }

            LogThis("Ending SendResponseToClient");
        }

        /// <summary>
        /// Lowercases the text and picks one label from a fixed list. Any text that is not on the
        /// list maps to an empty string, and a label is sent in every case. Null or empty input
        /// sends nothing. The callers are the status handler, the alert handler and the presence
        /// command, and the gate keeps one mapping and write from interleaving with another.
        /// </summary>
        internal void SetOutlookStatus(string sOutlookMessage, bool isOnCall)
        {
            LogThis("Starting SetOutlookStatus");

            LogThis("Incoming message: " + sOutlookMessage);

            LogThis("Incoming OnCall: " + isOnCall.ToString());

            // One status at a time: the wait itself resets the gate.
            writeGate.WaitOne();

            string sOOOStatus = sOutlookMessage;

            if (!string.IsNullOrEmpty(sOOOStatus))
            {
                sOOOStatus = sOutlookMessage.ToLower();

                // While the user is on the phone, every text except "gone home" is replaced. For
                // example, "Meeting" with isOnCall true becomes "do not disturb" instead of "back
                // in 30".
                if (isOnCall)
                {
                    if (sOOOStatus != "gone home")
                    {
                        sOOOStatus = "do not disturb";
                    }
                }

                LogThis("Processed incoming message: " + sOOOStatus);

                string strFlow = String.Empty;

                // check on call
                if (sOOOStatus.Equals("on call"))
                {
                    strFlow = "on call";
                }
                // check do not disturb flow
                else if (sOOOStatus.Equals("do not disturb") || sOOOStatus.Equals("on camera"))
                {
                    strFlow = "do not disturb";
                }
                // check occupied flow
                else if (sOOOStatus.Equals("occupied"))
                {
                    strFlow = "occupied";
                }
                // check away 
                else if (sOOOStatus.Equals("eating") || sOOOStatus.Equals("grocery") || sOOOStatus.Equals("hanging") || sOOOStatus.Equals("mail") || sOOOStatus.Equals("restroom"))
                {
                    strFlow = "away";
                }
                // check back in 15 flow
                else if (sOOOStatus.Equals("coaching"))
                {
                    strFlow = "back in 15";
                }
                // check back in 30
                else if (sOOOStatus.Equals("back in 30") || sOOOStatus.Equals("meeting") || sOOOStatus.Equals("printing") || sOOOStatus.Equals("sanitizing") || sOOOStatus.Equals("training") || sOOOStatus.Equals("break"))
                {
                    strFlow = "back in 30";
                }
                // check at lunch flow
                else if (sOOOStatus.Equals("at lunch"))
                {
                    strFlow = "at lunch";
                }
                // check available flow
                else if (sOOOStatus.Equals("in office"))
                {
                    strFlow = "in office";
                }
                // check offline flow
                else if (sOOOStatus.Equals("offline"))
                {
                    strFlow = "offline";
                }
                // check out of office flow
                else if (sOOOStatus.Equals("out of the office"))
                {
                    strFlow = "out of office";
                }
                // check gone home flow
                else if (sOOOStatus.Equals("gone home"))
                {
                    // Unlike the "offline" branch, this sends "Offline" with a capital letter, so
                    // the two inputs produce labels that differ in case.
                    strFlow = "Offline";
                }

                LogThis("Calculated Outlook status " + strFlow);

                // strFlow is still empty when no branch matched, for example for "available", and
                // that empty status is sent as is.
                SendCurrentPresence(strFlow);
            }

            // Reached on both paths, including empty input, so the next waiting caller is always
            // released.
            writeGate.Set();

            LogThis("Ending SetOutlookStatus");
        }

        /// <summary>
        /// Builds a presence reply with only bCmdCurrentPresence and the status set. bCmdConnect
        /// stays false, which distinguishes it from a connect reply.
        /// </summary>
        private void SendCurrentPresence(string strOutlookStatus)
        {
            LogThis("Starting SendCurrentPresence");

            try
            {
                LorrenexPureConnectResponse pureConnectResponseCommand = new LorrenexPureConnectResponse();

                pureConnectResponseCommand.bCmdCurrentPresence = true;

                pureConnectResponseCommand.szPresenceStatus = strOutlookStatus;

                string strjson = JsonConvert.SerializeObject(pureConnectResponseCommand);

                SendString(strjson);
            }
            catch (Exception se)
            {
                LogThis("Exception SendCurrentPresence: " + se.Message);
            }

            LogThis("Ending SendCurrentPresence");
        }

        /// <summary>
        /// Answers the presence command from the current status of szUserId. A logged-out user
        /// sends "Offline". A user on the phone sends "On Phone" with isOnCall true, which maps to
        /// "do not disturb". Otherwise the status message text is sent. Nothing is sent before a
        /// connect has set szUserId, or when the status or message is missing or blank. This method
        /// does not look at bCallRinging.
        /// </summary>
        private void GetCurrentPresence()
        {
            LogThis("Starting GetCurrentPresence");

            try
            {
                if (!String.IsNullOrEmpty(szUserId))
                {
                    UserStatus userStatus = _UserStatusList.GetUserStatus(szUserId);

                    if (userStatus != null)
                    {
                        if (userStatus.LoggedIn)
                        {
                            if (userStatus.OnPhone)
                            {
                                szPresenceStatus = "On Phone";

                                SetOutlookStatus(szPresenceStatus,true);
                            }
                            else
                            {
                                StatusMessageDetails statusMessageDetails = userStatus.StatusMessageDetails;

                                if (statusMessageDetails != null)
                                {
                                    LogThis("MessageText: " + statusMessageDetails.MessageText);

                                    if (!String.IsNullOrEmpty(statusMessageDetails.MessageText))
                                    {
                                        szPresenceStatus = statusMessageDetails.MessageText;

                                        SetOutlookStatus(szPresenceStatus,false);
                                    }
                                    else
                                    {
                                        szPresenceStatus = "";
                                    }
                                }
                            }
                        }
                        else
                        {
                            szPresenceStatus = "Offline";

                            SetOutlookStatus(szPresenceStatus,false);
                        }
                    }
                }
            }
            catch (Exception se)
            {
                LogThis("Exception GetCurrentPresence: " + se.Message);
            }

            LogThis("Ending GetCurrentPresence");
        }

        private void LogThis(string logString)
        {
            if (!bLogging)
            {
                return;
            }

            Logger.WriteToLog(logString);
        }
    }
}
