/*
 * Keeps one reference to the running Lync client and turns its events into this class's own. State
 * changes become ClientStateChangedEvent carrying a LyncClientState, and camera changes become
 * DefaultVideoDeviceChanged carrying the device name. ObtainClient runs from the constructor and
 * may be called again; it swaps in a new client only when LyncClient.GetClient returns a different
 * object, and detaches the old handlers first. On shutdown, an invalid state or a disconnect, the
 * handlers are dropped and client is set to null, so the next ObtainClient subscribes afresh.
 */
using System;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Device;
using ucplugin.logging;

namespace ucplugin.lync
{
    /// <summary>
    /// Holds the running Lync client: gets it, follows its sign-in state and its camera, and lets
    /// it go when it exits so that the next one can be obtained.
    /// </summary>
    public class ClientWrapper : IDisposable
    {
        public delegate void ClientStateChangedEventHandler(object sender, ClientStateEventArgs e);
        public delegate void DefaultVideoDeviceChangedHandler(string deviceName);

        public event ClientStateChangedEventHandler ClientStateChangedEvent;
        public event DefaultVideoDeviceChangedHandler DefaultVideoDeviceChanged;

        private LyncClient client;

        public ClientWrapper()
        {
            ObtainClient();
        }

        /// <summary>
        /// The client obtained last; null while there is none.
        /// </summary>
        public LyncClient Client
        {
            get { return client; }
        }

        public string DefaultVideoDeviceName
        {
            get { return GetDefaultVideoDeviceName(); }
        }

        /// <summary>
        /// The name of the client's active camera, null without a client or a camera.
        /// </summary>
        public string GetDefaultVideoDeviceName()
        {
            // Copied to a local so that Unsubscribe setting the field to null cannot land between
            // the check and the use.
            LyncClient current = client;
            if (current == null || current.DeviceManager.ActiveVideoDevice == null)
            {
                return null;
            }
            return current.DeviceManager.ActiveVideoDevice.Name;
        }

        public ClientState GetClientState()
        {
            LyncClient current = client;
            // Without a client the state reads as Invalid.
            return current == null ? ClientState.Invalid : current.State;
        }

        /// <summary>
        /// True once a client is got. A newly got client that is already signed in is reported as
        /// SignedIn, so that the conversations are rebuilt.
        /// </summary>
        public bool ObtainClient()
        {
            try
            {
                LyncClient current = LyncClient.GetClient();
                // The same client as before keeps its handlers; subscribing again would attach
                // them twice and raise each event twice.
                if (current != client)
                {
                    // Detaching from any earlier client first means only the newest client's
                    // events reach this object.
                    Unsubscribe();
                    client = current;
                    client.StateChanged += client_StateChanged;
                    client.ClientDisconnected += client_ClientDisconnected;
                    client.DeviceManager.ActiveVideoDeviceChanged += DeviceManager_ActiveVideoDeviceChanged;
                    Log.Write("[ClientWrapper::ObtainClient] - got client, state " + client.State.ToString(), Log.LOGTYPE.Info);
                    if (client.State == ClientState.SignedIn)
                    {
                        RaiseClientStateChangedEvent(LyncClientState.SignedIn);
                    }
                }
                return true;
            }
            catch (LyncClientException e)
            {
                // A failed GetClient is logged as a warning and reported as false; client keeps
                // whatever value it had before. Other exception types are not caught here.
                Log.Write("[ClientWrapper::ObtainClient] - " + e.Message, Log.LOGTYPE.Warn);
            }
            return false;
        }

        public void Dispose()
        {
            // Only detaches the handlers and forgets the client; no event is raised.
            Unsubscribe();
        }

        private void Unsubscribe()
        {
            if (client != null)
            {
                client.StateChanged -= client_StateChanged;
                client.ClientDisconnected -= client_ClientDisconnected;
                client.DeviceManager.ActiveVideoDeviceChanged -= DeviceManager_ActiveVideoDeviceChanged;
                client = null;
            }
        }

        void client_StateChanged(object sender, ClientStateChangedEventArgs e)
        {
            Log.Write("[ClientWrapper::client_StateChanged] - " + e.NewState.ToString(), Log.LOGTYPE.Info);
            // Any other client state is only logged.
            switch (e.NewState)
            {
                case ClientState.SignedIn:
                    RaiseClientStateChangedEvent(LyncClientState.SignedIn);
                    break;
                case ClientState.SignedOut:
                    RaiseClientStateChangedEvent(LyncClientState.SignOut);
                    break;
                case ClientState.ShuttingDown:
                // Shutting down and an invalid state are handled the same way as a disconnect.
                case ClientState.Invalid:
                    OnClientExited();
                    break;
            }
        }

        void client_ClientDisconnected(object sender, EventArgs e)
        {
            Log.Write("[ClientWrapper::client_ClientDisconnected]", Log.LOGTYPE.Info);
            OnClientExited();
        }

        private void OnClientExited()
        {
            // Unsubscribing before raising Exited means that a handler calling ObtainClient finds
            // client null and subscribes to whatever GetClient returns.
            Unsubscribe();
            RaiseClientStateChangedEvent(LyncClientState.Exited);
        }

        void DeviceManager_ActiveVideoDeviceChanged(object sender, ActiveVideoDeviceChangedEventArgs e)
        {
            // A cleared camera is passed on as an empty string, whereas GetDefaultVideoDeviceName
            // returns null in that case.
            string name = e.ActiveVideoDevice == null ? "" : e.ActiveVideoDevice.Name;
            Log.Write("[ClientWrapper::DeviceManager_ActiveVideoDeviceChanged] - " + name, Log.LOGTYPE.Info);
            // The delegate is copied first, so a handler removed between the null check and the
            // call cannot leave a null to invoke.
            DefaultVideoDeviceChangedHandler handler = DefaultVideoDeviceChanged;
            if (handler != null)
            {
                handler(name);
            }
        }

        private void RaiseClientStateChangedEvent(LyncClientState state)
        {
            ClientStateChangedEventHandler handler = ClientStateChangedEvent;
            if (handler != null)
            {
                handler(this, new ClientStateEventArgs(state));
            }
        }
    }
}
