// Stand-in for the Lync client SDK (Microsoft.Lync.Model.Conversation) and the client's
// conversations: participants, call state, context data sent and received, kept in process.
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Lync.Model.Conference;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using Microsoft.Lync.Model.Extensibility;

namespace Microsoft.Lync.Model.Conversation
{
    public enum ConversationState
    {
        Inactive,
        Active,
        Parked,
        Terminated
    }

    public enum ContextType
    {
        ApplicationId,
        ApplicationSessionMode
    }

    public enum ModalityTypes
    {
        AudioVideo
    }

    public class Modality
    {
    }

    public class Participant
    {
        public Participant(Contact contact, bool isSelf)
        {
            Contact = contact;
            IsSelf = isSelf;
        }

        public Contact Contact { get; private set; }

        public bool IsSelf { get; private set; }
    }

    public class ParticipantCollectionChangedEventArgs : EventArgs
    {
        public ParticipantCollectionChangedEventArgs(Participant participant)
        {
            Participant = participant;
        }

        public Participant Participant { get; private set; }
    }

    public class ConversationStateChangedEventArgs : EventArgs
    {
        public ConversationStateChangedEventArgs(ConversationState oldState, ConversationState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public ConversationState OldState { get; private set; }

        public ConversationState NewState { get; private set; }
    }

    public class ConversationManagerEventArgs : EventArgs
    {
        public ConversationManagerEventArgs(Conversation conversation)
        {
            Conversation = conversation;
        }

        public Conversation Conversation { get; private set; }
    }

    /// <summary>
    /// Context data: ContentType and ContextData are the text sent or received.
    /// </summary>
    public class ContextEventArgs : EventArgs
    {
        public ContextEventArgs(string applicationId, string contentType, string contextData)
        {
            ApplicationId = applicationId;
            ContentType = contentType;
            ContextData = contextData;
        }

        public string ApplicationId { get; private set; }

        public string ContentType { get; private set; }

        public string ContextData { get; private set; }
    }

    public class InitialContextEventArgs : EventArgs
    {
        public InitialContextEventArgs(string applicationId, IDictionary<ContextType, object> context)
        {
            ApplicationId = applicationId;
            Context = context;
        }

        public string ApplicationId { get; private set; }

        public IDictionary<ContextType, object> Context { get; private set; }
    }

    public class ConversationManager
    {
        private readonly LyncClient client;
        private readonly List<Conversation> conversations = new List<Conversation>();

        internal ConversationManager(LyncClient client)
        {
            this.client = client;
        }

        public event EventHandler<ConversationManagerEventArgs> ConversationAdded;

        public event EventHandler<ConversationManagerEventArgs> ConversationRemoved;

        public IList<Conversation> Conversations
        {
            get { return conversations.AsReadOnly(); }
        }

        /// <summary>
        /// A new conversation of the signed-in user with the given contacts.
        /// </summary>
        public Conversation AddConversation(params Contact[] others)
        {
            if (client.Self == null)
            {
                throw new InvalidOperationException("The client is not signed in.");
            }
            Conversation conversation = new Conversation(new Participant(client.Self, true));
            // The SDK's AddConversation takes no contacts. Here the contacts join, each raising
            // ParticipantAdded, before ConversationAdded, so that event's handlers already see
            // them.
            foreach (Contact contact in others)
            {
                conversation.AddParticipant(contact);
            }
            conversations.Add(conversation);
            Raise(ConversationAdded, conversation);
            return conversation;
        }

        public void RemoveConversation(Conversation conversation)
        {
            if (conversations.Remove(conversation))
            {
                Raise(ConversationRemoved, conversation);
            }
        }

        private void Raise(EventHandler<ConversationManagerEventArgs> handler, Conversation conversation)
        {
            if (handler != null)
            {
                handler(this, new ConversationManagerEventArgs(conversation));
            }
        }
    }

    /// <summary>
    /// One conversation. Sends complete at once: what went out is kept, the Sent events are raised
    /// and the callback runs before Begin... returns.
    /// </summary>
    public class Conversation
    {
        private readonly List<Participant> participants = new List<Participant>();
        private readonly List<ContextEventArgs> sentContextData = new List<ContextEventArgs>();
        private readonly List<InitialContextEventArgs> sentInitialContexts = new List<InitialContextEventArgs>();

        internal Conversation(Participant self)
        {
            participants.Add(self);
            State = ConversationState.Inactive;
            Modalities = new Dictionary<ModalityTypes, Modality>();
            Modalities.Add(ModalityTypes.AudioVideo, new AVModality());
            Window = new ConversationWindow();
        }

        public event EventHandler<ConversationStateChangedEventArgs> StateChanged;
        public event EventHandler<ParticipantCollectionChangedEventArgs> ParticipantAdded;
        public event EventHandler<ParticipantCollectionChangedEventArgs> ParticipantRemoved;
        public event EventHandler<ContextEventArgs> ContextDataReceived;
        public event EventHandler<ContextEventArgs> ContextDataSent;
        public event EventHandler<InitialContextEventArgs> InitialContextReceived;
        public event EventHandler<InitialContextEventArgs> InitialContextSent;

        public ConversationState State { get; private set; }

        public IList<Participant> Participants
        {
            get { lock (participants) { return participants.ToArray(); } }
        }

        public IDictionary<ModalityTypes, Modality> Modalities { get; private set; }

        internal ConversationWindow Window { get; private set; }

        public IAsyncResult BeginSendInitialContext(IDictionary<ContextType, object> context, AsyncCallback callback, object state)
        {
            CheckCanSend();
            InitialContextEventArgs sent = new InitialContextEventArgs((string)context[ContextType.ApplicationId], new Dictionary<ContextType, object>(context));
            lock (sentInitialContexts)
            {
                sentInitialContexts.Add(sent);
            }
            Raise(InitialContextSent, sent);
            return Complete(callback, state, true);
        }

        public IAsyncResult BeginSendContextData(string applicationId, string contentType, string contextData, AsyncCallback callback, object state)
        {
            CheckCanSend();
            ContextEventArgs sent = new ContextEventArgs(applicationId, contentType, contextData);
            lock (sentContextData)
            {
                sentContextData.Add(sent);
            }
            Raise(ContextDataSent, sent);
            return Complete(callback, state, false);
        }

        /// <summary>
        /// Ends a send begun by BeginSendContextData of this conversation.
        /// </summary>
        public void EndSendContextData(IAsyncResult asyncResult)
        {
            End(asyncResult, false);
        }

        /// <summary>
        /// Ends a send begun by BeginSendInitialContext of this conversation.
        /// </summary>
        public void EndSendInitialContext(IAsyncResult asyncResult)
        {
            End(asyncResult, true);
        }

        private void End(IAsyncResult asyncResult, bool initialContext)
        {
            SendResult result = asyncResult as SendResult;
            if (result == null || result.Conversation != this || result.InitialContext != initialContext)
            {
                throw new ArgumentException("Not a send of this conversation begun by the matching method.", "asyncResult");
            }
        }

        public ContextEventArgs[] GetSentContextData()
        {
            lock (sentContextData)
            {
                return sentContextData.ToArray();
            }
        }

        public InitialContextEventArgs[] GetSentInitialContexts()
        {
            lock (sentInitialContexts)
            {
                return sentInitialContexts.ToArray();
            }
        }

        /// <summary>
        /// The SDK has no public SetState; here the state changes only when a test calls this, and
        /// StateChanged runs at once on the caller's thread.
        /// </summary>
        public void SetState(ConversationState newState)
        {
            ConversationState oldState = State;
            State = newState;
            Raise(StateChanged, new ConversationStateChangedEventArgs(oldState, newState));
        }

        public Participant AddParticipant(Contact contact)
        {
            Participant participant = new Participant(contact, false);
            lock (participants)
            {
                participants.Add(participant);
            }
            Raise(ParticipantAdded, new ParticipantCollectionChangedEventArgs(participant));
            return participant;
        }

        public void RemoveParticipant(Participant participant)
        {
            lock (participants)
            {
                participants.Remove(participant);
            }
            Raise(ParticipantRemoved, new ParticipantCollectionChangedEventArgs(participant));
        }

        /// <summary>
        /// The far end's program starts its context session.
        /// </summary>
        public void ReceiveInitialContext(string applicationId)
        {
            Dictionary<ContextType, object> context = new Dictionary<ContextType, object>();
            context.Add(ContextType.ApplicationId, applicationId);
            Raise(InitialContextReceived, new InitialContextEventArgs(applicationId, context));
        }

        /// <summary>
        /// The far end's program sends context data.
        /// </summary>
        public void ReceiveContextData(string applicationId, string contextData)
        {
            // ContentType is fixed to text/plain here, not the type the far end sent with, as the
            // SDK would report.
            Raise(ContextDataReceived, new ContextEventArgs(applicationId, "text/plain", contextData));
        }

        private void CheckCanSend()
        {
            if (ConferenceDetector.IsConference(this))
            {
                // Context data is for one-to-one conversations only.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The SDK calls the callback later from a thread of its own once the client has sent; here
        /// it runs on the sending thread.
        /// </summary>
        private IAsyncResult Complete(AsyncCallback callback, object state, bool initialContext)
        {
            SendResult result = new SendResult(this, state, initialContext);
            if (callback != null)
            {
                callback(result);
            }
            return result;
        }

        private void Raise<T>(EventHandler<T> handler, T args) where T : EventArgs
        {
            if (handler != null)
            {
                handler(this, args);
            }
        }

        private class SendResult : IAsyncResult
        {
            private readonly ManualResetEvent done = new ManualResetEvent(true);

            public SendResult(Conversation conversation, object state, bool initialContext)
            {
                Conversation = conversation;
                AsyncState = state;
                InitialContext = initialContext;
            }

            public Conversation Conversation { get; private set; }

            public bool InitialContext { get; private set; }

            public object AsyncState { get; private set; }

            public WaitHandle AsyncWaitHandle
            {
                get { return done; }
            }

            public bool CompletedSynchronously
            {
                get { return true; }
            }

            public bool IsCompleted
            {
                get { return true; }
            }
        }
    }
}
