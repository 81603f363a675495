// Stand-in for the Lync client SDK (Microsoft.Lync.Model) and the running Lync client: the client,
// its sign-in state, the signed-in user and the contacts, kept in process.
using System;
using Microsoft.Lync.Model.Device;
using Microsoft.Lync.Model.Extensibility;

namespace Microsoft.Lync.Model
{
    public enum ClientState
    {
        Invalid,
        Uninitialized,
        SignedOut,
        SignedIn,
        ShuttingDown
    }

    public enum ContactInformationType
    {
        DisplayName
    }

    public class LyncClientException : Exception
    {
        public LyncClientException(string message) : base(message)
        {
        }
    }

    public class ItemNotFoundException : LyncClientException
    {
        public ItemNotFoundException(string message) : base(message)
        {
        }
    }

    public class ClientStateChangedEventArgs : EventArgs
    {
        public ClientStateChangedEventArgs(ClientState oldState, ClientState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public ClientState OldState { get; private set; }

        public ClientState NewState { get; private set; }
    }

    public class Contact
    {
        private readonly string displayName;

        public Contact(string uri, string displayName)
        {
            Uri = uri;
            this.displayName = displayName;
        }

        public string Uri { get; private set; }

        public object GetContactInformation(ContactInformationType type)
        {
            // Only DisplayName gives a value here; any other type gives null, while the SDK's
            // contact answers many types.
            return type == ContactInformationType.DisplayName ? displayName : null;
        }
    }

    /// <summary>
    /// The running client. At most one runs at a time; GetClient fails while none does.
    /// </summary>
    public class LyncClient
    {
        private static LyncClient running;
        private static readonly Automation automation = new Automation();

        private LyncClient()
        {
            State = ClientState.SignedOut;
            ConversationManager = new Conversation.ConversationManager(this);
            DeviceManager = new DeviceManager();
        }

        public event EventHandler<ClientStateChangedEventArgs> StateChanged;

        public event EventHandler ClientDisconnected;

        public ClientState State { get; private set; }

        public Conversation.ConversationManager ConversationManager { get; private set; }

        public DeviceManager DeviceManager { get; private set; }

        /// <summary>
        /// The signed-in user; null until the first sign-in.
        /// </summary>
        public Contact Self { get; private set; }

        public static LyncClient GetClient()
        {
            LyncClient client = running;
            if (client == null)
            {
                throw new LyncClientException("The Lync client is not running.");
            }
            return client;
        }

        public static Automation GetAutomation()
        {
            return automation;
        }

        /// <summary>
        /// Starts the client program; a client that still runs exits first.
        /// </summary>
        public static LyncClient Start()
        {
            // The SDK has no Start, SignIn or Exit; these stand for the user starting, signing in
            // to and quitting the client, and they raise their events at once on the caller's
            // thread.
            if (running != null)
            {
                running.Exit();
            }
            running = new LyncClient();
            return running;
        }

        public void SignIn(string uri, string displayName)
        {
            Self = new Contact(uri, displayName);
            ChangeState(ClientState.SignedIn);
        }

        public void SignOut()
        {
            ChangeState(ClientState.SignedOut);
        }

        /// <summary>
        /// The client shuts down, then its connection to the SDK drops.
        /// </summary>
        public void Exit()
        {
            if (running == this)
            {
                running = null;
            }
            ChangeState(ClientState.ShuttingDown);
            EventHandler handler = ClientDisconnected;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void ChangeState(ClientState newState)
        {
            ClientState oldState = State;
            State = newState;
            EventHandler<ClientStateChangedEventArgs> handler = StateChanged;
            if (handler != null)
            {
                handler(this, new ClientStateChangedEventArgs(oldState, newState));
            }
        }
    }
}
