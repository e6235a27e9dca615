using System;
using System.Net.Configuration;
using System.IO.Pipes;
using System.Linq;
using System.Collections.Generic;

using Clifton.Core.Pipes;

using Microsoft.Win32;

using FlowLight;

namespace FlowAppWrapper
{
    /// <summary>
    /// Client end of the local pipe to the companion app. It sends presence status and window
    /// events, and receives status requests, settings and a stop message.
    /// </summary>
    public class LorrenexConnectFlowInterface
    {
        private ClientPipe gClientPipe = null;
        private FlowAppWrapperForm gForm;
        public String gPresenceStatus = "Initializing";

        public LorrenexConnectFlowInterface( FlowAppWrapperForm form )
        {
            gForm = form;
        }

        public void Initialize()
        {
            FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::Initialize()");

            // Does nothing while a pipe exists. It reconnects only after PipeClosed has cleared
            // the field.
            if ( gClientPipe == null )
            {
                InitializeNamedPipe();
            }

            FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::Initialize() done");
        }

        public void Close()
        {
            FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::Close()");

            if (gClientPipe != null)
            {
                gClientPipe.Close();
                gClientPipe = null;
            }

            FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::Close() done");
        }

        private void InitializeNamedPipe()
        {
            FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::InitializeNamedPipe()");

            try
            {
                // The reader is started inside the connect callback so DataReceived fires for
                // incoming strings.
                gClientPipe = new ClientPipe("LorrenexConnectPipe", ".", 
                    p =>
                    {
                        p.StartStringReaderAsync();
                    });

                gClientPipe.DataReceived += GClientPipe_DataReceived;

                gClientPipe.PipeClosed += GClientPipe_PipeClosed;

                // Waits up to 10000 ms (10 s) for the companion. A timeout or other failure is
                // only logged, and the app keeps running.
                gClientPipe.Connect(10000);
            }
            catch( Exception e )
            {
                FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::InitializeNamedPipe() exception: " + e.Message );
            }
            
            FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::InitializeNamedPipe() done");
        }

        private void GClientPipe_DataReceived(object sender, PipeEventArgs e)
        {
            FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::GClientPipe_DataReceived()");

            AnalyzeReceivedData(e.String);

            FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::GClientPipe_DataReceived() done");
        }
        
        private void GClientPipe_PipeClosed(object sender, EventArgs e)
        {
            FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::GClientPipe_PipeClosed()");

            // With the field cleared, later writes are skipped by the null check instead of
            // hitting a closed pipe.
            gClientPipe = null;

            FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::GClientPipe_PipeClosed() done");
        }

        internal void SetInitialPresenceStatusAndSource(string status,string source)
        {
            FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::SetInitialPresenceStatusAndSource()");

            try
            {
                gPresenceStatus = status;
                TransmitPresenceStatusChangeInformation(status,source);
            }
            catch( Exception e )
            {
                FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::SetInitialPresenceStatusAndSource() exception: " + e.Message );
            }

            FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::SetInitialPresenceStatusAndSource() done");
        }

        internal void TransmitSkypeWindowEvent()
        {
            FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::TransmitSkypeWindowEvent()");

            try
            {
                WriteStringToPipe(ClientPipe.SkypeWindowFound);
            }
            catch( Exception e )
            {
                FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::TransmitSkypeWindowEvent() exception: " + e.Message );
            }

            FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::TransmitSkypeWindowEvent() done");
        }

        private void TransmitPresenceStatusChangeInformation(String status, String source)
        {
            FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::TransmitPresenceStatusChangeInformation()");

            WriteStringToPipe(ClientPipe.CreateStatusMessageString(status, source));

            FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::TransmitPresenceStatusChangeInformation() done");
        }

        private void WriteStringToPipe(String message)
        {
            FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::WriteStringToPipe()");

            try
            {
                // Writes made before a connection exists or after it closes are dropped without
                // error.
                if (gClientPipe != null)
                {
                    gClientPipe.WriteString(message);
                }
            }
            catch( Exception e )
            {
                FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::WriteStringToPipe() exception: " + e.Message );
            }

            FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::WriteStringToPipe() done");
        }
        
        public void AnalyzeReceivedData(string receivedStringData)
        {
            FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::AnalyzeReceivedData()");
            FlowAppWrapperForm.LogMessage( "LorrenexConnectFlowInterface::Received data: " + receivedStringData );

            try
            {
                // Matching uses Contains, not equality, so the order of these checks decides which
                // branch handles a message that holds more than one marker.
                if( receivedStringData.Contains(ClientPipe.StatusRequest) || receivedStringData.Contains(ClientPipe.CurrentPresenceStatusRequest) )
                {
                    var status = FlowLight.Handler.GetInstance().CurrentFlowlightStatus();
                    var source = FlowLight.Handler.GetInstance().CurrentPresenceSource();
                    TransmitPresenceStatusChangeInformation(status, source);
                }
                else if( receivedStringData.Contains(ClientPipe.SettingData) )
                {
                    // "SettingData;SkypeForBusinessEnabled=True;ApplicationBlacklist=ApplicationExecutableName1,ApplicationExecutableName2"

                    String[] ReceivedSettingsDataPartition = receivedStringData.Split( new char[]{ ';' } );

                        // SkypeForBusinessEnabled setting
                        String[] strSkypeForBusinessEnabled = ReceivedSettingsDataPartition[1].Split(new char[] { '=' });
                        // The settings message is positional. Field 1 must be the Skype flag and
                        // field 2 the blacklist, and the names before '=' are not checked. A
                        // missing field throws, the catch below logs it, and no setting is
                        // applied. A flag that does not parse stays false.
                        bool bSkypeForBusinessEnabled = false;
                        bool.TryParse(strSkypeForBusinessEnabled[1], out bSkypeForBusinessEnabled);

                        // ApplicationBlacklist setting
                        String[] strApplicationBlacklist = ReceivedSettingsDataPartition[2].Split(new char[] { '=' });
                        strApplicationBlacklist = strApplicationBlacklist[1].Split(new char[] { ',' });

                        List<string> templist = strApplicationBlacklist.ToList();
                        // Empty entries are removed: "a,,b," gives [a, b], and "" gives an empty
                        // array.
                        templist.RemoveAll(item => String.IsNullOrEmpty(item));
                        strApplicationBlacklist = templist.ToArray();

                    // gFlowHandler is set only in StartFlowApp. A settings message that arrives
                    // earlier throws here and is logged.
                    gForm.gFlowHandler.SkypeForBusinessEnabled = bSkypeForBusinessEnabled;
                    gForm.gFlowTracker.SetSetting_Application_Blacklist(strApplicationBlacklist);
                }
                else if (receivedStringData.Contains(ClientPipe.StopRequest))
                {
                    // This message stops the trackers, closes the pipe and ends the process. No
                    // status is sent back.
                    gForm.StopMyApp();
                }
            }
            catch( Exception e )
            {
                FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::AnalyzeReceivedData() exception: " + e.Message );
            }

            FlowAppWrapperForm.LogMessage("LorrenexConnectFlowInterface::AnalyzeReceivedData() done");
        }

    }
}
