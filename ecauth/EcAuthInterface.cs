/*
 * Wraps a WCF client channel to a local named-pipe service so string messages can be pushed to it.
 * InitializeInterface builds the factory and proxy, OnEcAuthMessage forwards each message through
 * that proxy, and CloseInterface aborts the factory. The shared alive flag is cleared by any setup
 * or send failure, and IsInterfaceAlive exposes it. Errors are written to the console rather than
 * rethrown.
 */
using System;
using System.ServiceModel;

namespace ecauth
{
    [ServiceContract]
    public interface IEcAuthPipeInterface
    {
        [OperationContract]
        void OnEcAuthMessage(string szMessage);
    }

    public class EcAuthInterface
    {
        private IEcAuthPipeInterface ecAuthPipeInterface = null;
        private ChannelFactory<IEcAuthPipeInterface> pipeFactory = null;
        private bool bInterfaceAlive = false;

        public EcAuthInterface() { } 

        internal void InitializeInterface()
        {
            try
            {
                //Create a proxy to provided EC Auth Pipe Interface
                pipeFactory = new ChannelFactory<IEcAuthPipeInterface>(new NetNamedPipeBinding(),
                    new EndpointAddress("net.pipe://localhost/Lorrenex/EcAuthPipeInterface"));
                // CreateChannel does not connect yet, so an unreachable pipe usually only surfaces
                // on the first send, after the flag was set true.
                ecAuthPipeInterface = pipeFactory.CreateChannel();
                bInterfaceAlive = true;
            }
            catch (EndpointNotFoundException ex)
            {
                Console.Out.WriteLine(ex.Message);
                bInterfaceAlive = false;
            }
            catch (NotSupportedException ex)
            {
                Console.Out.WriteLine(ex.Message);
                bInterfaceAlive = false;
            }
            catch (CommunicationException ex)
            {
                Console.Out.WriteLine(ex.Message);
                bInterfaceAlive = false;
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine(ex.Message);
                bInterfaceAlive = false;
            }
        }

        internal void CloseInterface()
        {
            try
            {
                //Close proxy channel
                if(pipeFactory != null)
                {
                    // Abort tears the factory down at once without a graceful close, so the
                    // channel it created is no longer usable.
                    pipeFactory.Abort();
                    bInterfaceAlive = false;
                }
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine(ex.Message);
            }
        }

        internal bool IsInterfaceAlive()
        {
            return bInterfaceAlive;
        }

        internal void OnEcAuthMessage(string szMessage)
        {
            try
            {
                ecAuthPipeInterface.OnEcAuthMessage(szMessage);
            }
            catch (Exception ex)
            {
                // A null proxy (InitializeInterface not called) also lands here, so the flag
                // reflects the latest send.
                bInterfaceAlive = false;
                Console.WriteLine(ex.Message);
            }
        }
    }
}
