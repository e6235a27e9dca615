/*
 * Connects to a running Lync or Teams client through the Office UC integration COM object and
 * keeps the signed-in user's presence in one shared PresenceStatus. ConnectToTeamsClient builds
 * the integration object once: IsRunning picks the client, an authentication handshake follows,
 * and then InitContactMe runs. GetCurrentPresenceStatus reads presence on demand through
 * ReadPresence and does not raise the event. contactMe_ContactInformationChanged passes only the
 * changed fields to RefreshPresence, which does raise OnPresenceChange. Both paths map
 * ContactAvailability to the same texts, and listeners always receive a copied snapshot.
 */
using Microsoft.Office.Uc;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TeamsClientLib
{
    /// <summary>
    /// Use the Office UC integration to check the presence status of a Lync/Teams client
    /// </summary>
    public partial class TeamsClient
    {
        #region Local Variables

        private LyncClient lyncClient = null;
        private ClientState lyncState;
        private Contact contactMe = null;
        private UCOfficeIntegration _officeIntegration = null;
        private const int MY_STATUS_OFFLINE = 3500;
        private const int MY_STATUS_AWAY = 15500;
        private const int MY_STATUS_DND = 9500;
        private const int MY_STATUS_BUSY = 6500;
        private ContactSubscription contactSubscription = null;
        /// <summary>
        /// Values in milliseconds-like steps are not read by the code shown here; the status texts
        /// below come from the ContactAvailability mapping instead.
        /// </summary>
        private string _officeIntegrationAuthInfo;

        /// <summary>
        /// Set by IsRunning and read by CreateOfficeIntegration to choose which COM class to
        /// create, so IsRunning must run first.
        /// </summary>
        private bool lyncInstalled = false;
        private bool teamsInstalled = false;

        private bool debug = false;

        public delegate void PresenceChangeEventHandler(object sender, PresenceChangeEventArgs e);
        /// <summary>
        /// Raised synchronously on the thread that calls TriggerStatusChange, so a slow handler
        /// delays RefreshPresence and CleanUp.
        /// </summary>
        public event PresenceChangeEventHandler OnPresenceChange;

        /// <summary>
        /// The display name of the user
        /// </summary>
        public string userDisplayName = string.Empty;
        /// <summary>
        /// First string offered to GetAuthenticationInfo. If the handshake needs a later fallback,
        /// this field keeps the string that worked, and the next handshake on this instance starts
        /// with it.
        /// </summary>
        private string _authorizationInfo = "Just a Soft Microsoft Ucwa Integration";
        /// <summary>
        /// The one status object that ReadPresence, RefreshPresence, CleanUp and
        /// DoTriggerPresenceChange all update in place. GetCurrentPresenceStatus returns this same
        /// reference, so a caller's copy changes when presence is refreshed later.
        /// </summary>
        private PresenceStatus _currentPresenceStatus = new PresenceStatus();
        #endregion

        #region Teams Client Interaction
        /// <summary>
        /// Connect to the Teams Client.
        /// </summary>
        public bool ConnectToTeamsClient()
        {
            LogMessage("ConnectToTeamsClient(), start");
            bool connected = false;
            try
            {
                // Returns true only when this call built the integration. A second call on a
                // connected instance skips the block and returns false without error.
                if (_officeIntegration == null)
                {
                    CreateOfficeIntegration();
                    // Runs only after CreateOfficeIntegration has succeeded, because it depends on
                    // a working integration object.
                    InitContactMe();
                    connected = true;
                }
            }
            catch (Exception ex)
            {
                connected = false;
                // A failed connect leaves no integration object, so the next call tries again.
                _officeIntegration = null;
                LogMessage(string.Format("Exception {0}", ex));
                // Callers get a plain Exception that carries only the original message, for
                // example "Error creating Teams client - Teams is not running" when neither client
                // is detected.
                throw new Exception(ex.Message, null);
            }
            LogMessage(string.Format("ConnectToTeamsClient(), end, Connected to Teams Client: '{0}'", connected));
            return connected;
        }
        /// <summary>
        /// Gets the current presence status.
        /// </summary>
        /// <returns>The current presence status.</returns>
        public PresenceStatus GetCurrentPresenceStatus()
        {
            LogMessage("GetCurrentPresenceStatus(), start");
            try
            {
                // Asks for availability, activity and activity id, so ReadPresence rebuilds both
                // texts and can detect the presenting case.
                ContactInformationType[] informationTypes = new ContactInformationType[]
                {
                    ContactInformationType.ucPresenceAvailability,
                    ContactInformationType.ucPresenceActivity,
                    ContactInformationType.ucPresenceActivityId,
                    ContactInformationType.ucPresenceAttributionString
                };

                // If contactMe was never set, for example because ConnectToTeamsClient was not
                // called, the read throws and the catch below reports the offline values.
                ReadPresence(informationTypes);
            }
            catch (Exception ex)
            {
                LogMessage(string.Format("Exception {0}", ex));
                // On any failure the shared status becomes 0 / "Offline" / "Unknown". This differs
                // from RefreshPresence, which maps a failed or offline read to "Unknown"
                // availability.
                _currentPresenceStatus.nPresenceAvailability = 0;
                _currentPresenceStatus.presenceActivity = "Unknown";
                _currentPresenceStatus.presenceAvailability = "Offline";
            }

            LogMessage("Status " + _currentPresenceStatus.nPresenceAvailability + ", " + _currentPresenceStatus.presenceAvailability + ", " + _currentPresenceStatus.presenceActivity);
            LogMessage("GetCurrentPresenceStatus(), end");
            return _currentPresenceStatus;
        }
        #endregion

        #region Initialization
        private void CreateOfficeIntegration()
        {
            LogMessage("CreateOfficeIntegration(), start");
            // Does nothing when an integration object already exists, so repeated calls keep the
            // first COM instance.
            if (_officeIntegration == null)
            {
                try
                {
                    // IsRunning also sets lyncInstalled and teamsInstalled, which the branches
                    // below depend on.
                    if (!IsRunning())
                    {
                        throw new Exception("Error creating Teams client - Teams is not running", null);
                    }
                    // If both clients pass the checks, Lync wins because its branch is tested
                    // first.
                    if (lyncInstalled)
                    {
                        _officeIntegration = (UCOfficeIntegration)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("LYNC_OFFICE_INTEGRATION_CLSID")));
                    }
                    else if (teamsInstalled)
                    {
                        _officeIntegration = (UCOfficeIntegration)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("TEAMS_OFFICE_INTEGRATION_CLSID")));
                    }

                    // attempt to QI using the pinned IUnknown identity.
                    IntPtr ppUnkPinned = Marshal.GetIUnknownForObject(_officeIntegration);
                    IntPtr ppAuthenticationInfo;
                    Guid guid = new Guid("438CA8A8-EC13-44be-A2E3-0FD529B2C01D");
                    // A nonzero HRESULT means the object does not expose that interface, and
                    // connecting stops.
                    if (Marshal.QueryInterface(ppUnkPinned, ref guid, out ppAuthenticationInfo) != 0)
                    {
                        throw new Exception("Pinned object does not support IID_IUCAuthenationInfo", null);
                    }

                    // Handshake: up to three strings are offered in turn, and success requires the
                    // fixed reply string. For example, if the first attempt fails and the second
                    // succeeds, the third string is never tried and _authorizationInfo keeps the
                    // second.
                    if (!_officeIntegration.GetAuthenticationInfo(_authorizationInfo).Equals("Timidity is a terrible thing to waste"))
                    {
                        _authorizationInfo = "Timidity is a terrible thing to waste";
                        if (!_officeIntegration.GetAuthenticationInfo(_authorizationInfo).Equals("Timidity is a terrible thing to waste"))
                        {
                            _authorizationInfo = "No Logon UI";
                            if (!_officeIntegration.GetAuthenticationInfo(_authorizationInfo).Equals("Timidity is a terrible thing to waste"))
                            {
                                throw new Exception("LyncClient returned an wrong value for GetAuthenicationInfo.", null);
                            }
                        }
                    }
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    LogMessage(string.Format("Exception {0}", ex));
                    throw;
                }
            }
            LogMessage("CreateOfficeIntegration(), end");
        }

        private void CleanUp()
        {
            // Before Cleanup runs, listeners are told the user is "Offline" with activity
            // "Unknown". nPresenceAvailability keeps its last value.
            _currentPresenceStatus.presenceAvailability = "Offline";
            _currentPresenceStatus.presenceActivity = "Unknown";
            TriggerStatusChange();
            Cleanup();
        }

        /// <summary>
        /// Determines whether a Lync or Teams client is running.
        /// </summary>
        /// <returns></returns>
        public bool IsRunning()
        {
            LogMessage("IsRunning(), start");
            bool client = false;

            // Both flags are reset first, so a client that has since exited is not reported from
            // an earlier call.
            lyncInstalled = false;
            teamsInstalled = false;
            try
            {
                // Registry.GetValue returns null when the key is missing and the default 0 when
                // the value is missing. Either case fails the int check or the == 2 test.
                var lyncResult = Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Office\15.0\UcCache\pim_fat_ExIM_UCCapable", "AutoLaunch", 0);
                LogMessage(string.Format("lyncExeQueryResult = '{0}'", lyncResult ?? "<null>"));

                if (lyncResult is int)
                {
                    int nLyncIndicator = (int)lyncResult;
                    // A client counts only when AutoLaunch is 2 and a process with the matching
                    // name is running. For example, AutoLaunch 2 with no "lync" process leaves
                    // lyncInstalled false.
                    if (nLyncIndicator == 2)
                    {
                        LogMessage(string.Format("nLyncIndicator = '{0}'", nLyncIndicator));
                        if (Process.GetProcessesByName("lync") != null &&
                            (Process.GetProcessesByName("lync").Length > 0))
                        {
                            lyncInstalled = true;
                            LogMessage(string.Format("Lync Installed = '{0}'", lyncInstalled));
                        }
                    }
                }

                // The same test is repeated for the Office 16.0 key and a process named "Teams",
                // independent of the Lync result.
                var teamsResult = Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Office\16.0\UcCache\pim_fat_ExIM_UCCapable", "AutoLaunch", 0);
                if (teamsResult is int)
                {
                    int nTeamsIndicator = (int)teamsResult;
                    if (nTeamsIndicator == 2)
                    {
                        LogMessage(string.Format("nLyncIndicator = '{0}'", nTeamsIndicator));
                        if (Process.GetProcessesByName("Teams") != null &&
                            (Process.GetProcessesByName("Teams").Length > 0))
                        {
                            teamsInstalled = true;
                            LogMessage(string.Format("Teams Installed = '{0}'", teamsInstalled));
                        }
                    }
                }
                // Any registry or process error lands in the catch and reports no client, which
                // makes CreateOfficeIntegration throw.
                client = lyncInstalled || teamsInstalled;
            }
            catch (Exception ex)
            {
                LogMessage(string.Format("Exception {0}", ex));
                client = false;
            }
            LogMessage(string.Format("IsRunning(), end, '{0}'", client));
            return client;
        }

        private void lyncSignInStatusChanged(ConversationManager sender, ConversationManagerEventData e)
        {
        }

        private void mso_signInStatusChanged(ConversationManager sender, ConversationManagerEventData e)
        {
        }

        private void contactMe_ContactInformationChanged(Contact sender, ContactInformationChangedEventData e)
        {
            LogMessage("contactMe_ContactInformationChanged(), start");
            try
            {
                // ChangedContactInformation lists only the fields that changed, so RefreshPresence
                // updates just those parts of the status.
                RefreshPresence(e.ChangedContactInformation);
            }
            catch (Exception ex)
            {
                LogMessage(string.Format("Exception {0}", ex));
                // The rethrow happens on the thread that raised the contact event, with only the
                // message kept.
                throw new Exception(ex.Message);
            }
            LogMessage("contactMe_ContactInformationChanged(), end");
        }

        private void RefreshPresence(ContactInformationType[] informationTypes)
        {
            LogMessage("RefreshPresence(), start");
            bool presenceAvailabilityChanged = false;
            bool presenceActivityChanged = false;
            bool presenceActivityIdChanged = false;

            // Defaults stay in place for unchanged types: None for availability and empty strings
            // for the texts. The mapping below relies on these defaults.
            ContactAvailability myAvailability = ContactAvailability.None;
            string myPresenceActivity = string.Empty;
            string myPresenceActivityId = string.Empty;

            try
            {
                // Only types listed as changed are re-read; the others keep their defaults, and the
                // texts of those that did not change are kept.
                foreach (ContactInformationType informationType in informationTypes)
                {
                    if (informationType == ContactInformationType.ucPresenceAvailability)
                    {
                        presenceAvailabilityChanged = true;
                        break;
                    }
                }
                foreach (ContactInformationType informationType in informationTypes)
                {
                    if (informationType == ContactInformationType.ucPresenceActivity)
                    {
                        presenceActivityChanged = true;
                        break;
                    }
                }
                foreach (ContactInformationType informationType in informationTypes)
                {
                    if (informationType == ContactInformationType.ucPresenceActivityId)
                    {
                        presenceActivityIdChanged = true;
                        break;
                    }
                }

                if (presenceAvailabilityChanged)
                {
                    // nPresenceAvailability is updated only when availability changed, so it
                    // always holds the last value actually read.
                    myAvailability = (ContactAvailability)contactMe.GetContactInformation(ContactInformationType.ucPresenceAvailability);
                    _currentPresenceStatus.nPresenceAvailability = (int)myAvailability;
                }
                if (presenceActivityChanged)
                {
                    myPresenceActivity = (string)contactMe.GetContactInformation(ContactInformationType.ucPresenceActivity);
                }
                if (presenceActivityIdChanged)
                {
                    myPresenceActivityId = (string)contactMe.GetContactInformation(ContactInformationType.ucPresenceActivityId);
                }

                //Find the microsoft UC equivalent for the state
                if ((myAvailability == ContactAvailability.Free) || (myAvailability == ContactAvailability.FreeIdle))
                {
                    _currentPresenceStatus.presenceAvailability = "Available";
                }
                else if ((myAvailability == ContactAvailability.Away) || (myAvailability == ContactAvailability.TemporarilyAway))
                {
                    _currentPresenceStatus.presenceAvailability = "Away";
                }
                else if (myAvailability == ContactAvailability.DoNotDisturb)
                {
                    _currentPresenceStatus.presenceAvailability = "Do Not Disturb";
                }
                else if ((myAvailability == ContactAvailability.Busy) || (myAvailability == ContactAvailability.BusyIdle))
                {
                    _currentPresenceStatus.presenceAvailability = "Busy";
                }
                else if (presenceAvailabilityChanged && ((myAvailability == ContactAvailability.Invalid) || (myAvailability == ContactAvailability.None) || (myAvailability == ContactAvailability.Offline)))
                {
                    // An availability that did not change stays None here and keeps its text.
                    _currentPresenceStatus.presenceAvailability = "Unknown";
                }

                // "Presenting" is set only when the activity id arrives in the same change as a
                // "Busy" result. The same applies when the kept text is already "Busy". An id that
                // did not change is empty and never matches.
                if ((_currentPresenceStatus.presenceAvailability == "Busy") && (myPresenceActivityId == "causesAudioCaptureBlockWithNotification"))
                {
                    _currentPresenceStatus.presenceAvailability = "Presenting";
                }

                if (presenceActivityChanged)
                {
                    _currentPresenceStatus.presenceActivity = myPresenceActivity;
                }

                // Covers both an activity read as null or empty and a status that never had an
                // activity.
                if (string.IsNullOrEmpty(_currentPresenceStatus.presenceActivity))
                {
                    _currentPresenceStatus.presenceActivity = "Unknown";
                }

                LogMessage("Status " + _currentPresenceStatus.nPresenceAvailability + ", " + _currentPresenceStatus.presenceAvailability + ", " + _currentPresenceStatus.presenceActivity);
                // Notifies on every call, even when the values read equal the previous ones.
                TriggerStatusChange();
            }
            catch (Exception ex)
            {
                LogMessage(string.Format("Exception {0}", ex));
                throw new Exception(ex.Message);
            }
            LogMessage("RefreshPresence(), end");
        }

        /// <summary>
        /// Reads the requested presence information into the current presence status without notifying listeners.
        /// </summary>
        /// <param name="informationTypes">The presence information to read.</param>
        private void ReadPresence(ContactInformationType[] informationTypes)
        {
            LogMessage("ReadPresence(), start");
            ContactAvailability availability = ContactAvailability.None;
            string activity = string.Empty;
            string activityId = string.Empty;

            try
            {
                // Array.IndexOf gives -1 for a type that was not requested, so unrequested fields
                // are not read from the contact.
                bool readAvailability = Array.IndexOf(informationTypes, ContactInformationType.ucPresenceAvailability) >= 0;
                bool readActivity = Array.IndexOf(informationTypes, ContactInformationType.ucPresenceActivity) >= 0;
                bool readActivityId = Array.IndexOf(informationTypes, ContactInformationType.ucPresenceActivityId) >= 0;

                if (readAvailability)
                {
                    availability = (ContactAvailability)contactMe.GetContactInformation(ContactInformationType.ucPresenceAvailability);
                    _currentPresenceStatus.nPresenceAvailability = (int)availability;
                }
                if (readActivity)
                {
                    activity = (string)contactMe.GetContactInformation(ContactInformationType.ucPresenceActivity);
                }
                if (readActivityId)
                {
                    activityId = (string)contactMe.GetContactInformation(ContactInformationType.ucPresenceActivityId);
                }

                string availabilityText = null;
                // Unlike RefreshPresence, availability that was not requested stays None here and
                // still maps to "Unknown". The previous text survives only for a value none of
                // these branches lists.
                if (availability == ContactAvailability.Free || availability == ContactAvailability.FreeIdle)
                {
                    availabilityText = "Available";
                }
                else if (availability == ContactAvailability.Away || availability == ContactAvailability.TemporarilyAway)
                {
                    availabilityText = "Away";
                }
                else if (availability == ContactAvailability.DoNotDisturb)
                {
                    availabilityText = "Do Not Disturb";
                }
                else if (availability == ContactAvailability.Busy || availability == ContactAvailability.BusyIdle)
                {
                    availabilityText = "Busy";
                }
                else if (availability == ContactAvailability.Invalid || availability == ContactAvailability.None || availability == ContactAvailability.Offline)
                {
                    availabilityText = "Unknown";
                }
                if (availabilityText != null)
                {
                    _currentPresenceStatus.presenceAvailability = availabilityText;
                }

                // Example: with Busy availability and the activity id
                // "causesAudioCaptureBlockWithNotification", the status reads "Presenting". With
                // Busy and any other id, it stays "Busy".
                bool presenting = _currentPresenceStatus.presenceAvailability == "Busy"
                    && activityId == "causesAudioCaptureBlockWithNotification";
                if (presenting)
                {
                    _currentPresenceStatus.presenceAvailability = "Presenting";
                }

                // Always overwrites the activity, so activity that was not requested or came back
                // empty becomes "Unknown" rather than keeping an older value.
                _currentPresenceStatus.presenceActivity = string.IsNullOrEmpty(activity) ? "Unknown" : activity;

                LogMessage("Status " + _currentPresenceStatus.nPresenceAvailability + ", " + _currentPresenceStatus.presenceAvailability + ", " + _currentPresenceStatus.presenceActivity);
            }
            catch (Exception ex)
            {
                LogMessage(string.Format("Exception {0}", ex));
                throw new Exception(ex.Message);
            }
            LogMessage("ReadPresence(), end");
        }
        #endregion

        /// <summary>
        /// Triggers presence change and calls custom EventHandler to notify listeners with relevant EventArgs
        /// </summary>
        public void DoTriggerPresenceChange()
        {
            // Overwrites the shared texts and leaves nPresenceAvailability unchanged, then
            // notifies every listener.
            _currentPresenceStatus.presenceActivity = "Away";
            _currentPresenceStatus.presenceAvailability = "Unknown";
            TriggerStatusChange();
        }

        private void TriggerStatusChange()
        {
            LogMessage("TriggerStatusChange(), start");
            if (OnPresenceChange != null)
            {
                // PresenceChangeEventArgs copies the three fields, so a handler keeping the args
                // is not affected by later updates to _currentPresenceStatus.
                OnPresenceChange(this, new PresenceChangeEventArgs(_currentPresenceStatus));
            }
            LogMessage("TriggerStatusChange(), end");
        }

        #region Logging
        /// <summary>
        /// Initialize the logging
        /// </summary>
        public void InitLogging()
        {
            // Passing false keeps an existing log file. Logger also calls this before each write,
            // which recreates the folder or file if it was removed.
            Logger.InitLogging(false);
        }

        private void LogMessage(string logMessage)
        {
            // With debug false, which is its initial value, every LogMessage call returns here and
            // nothing is written.
            if (!debug)
            {
                return;
            }
            Logger.WriteToLog(logMessage);

        }
        #endregion
    }
}
