/*
 * Exchanges plugin messages over a Lync conversation's context-data channel. ContextDataWrapper
 * hooks four conversation events in its constructor, and Deinitialize unhooks the same four.
 * Outgoing ContextDataMessage objects are turned into a string by Serializer and sent as
 * text/plain under AppId, but only while the conversation is Active. Incoming data with a matching
 * application id is deserialized and raised again as ContextDataReceivedEvent. An arriving initial
 * context is answered with a Handshake, and an empty data packet is answered with a
 * ResendInitialContext request. A send that fails with an "unsupported method" message sets
 * IsGroupCallException.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conference;
using Microsoft.Lync.Model.Conversation;
using ucplugin.logging;
using System.Resources;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using ucplugin.devicemanager;
using ucplugin.util;


namespace ucplugin.lync
{
    /// <summary>
    /// Event argument passed when we receive context data from an endpoint/conversation
    /// </summary>
    public class ContextDataEventArgs : EventArgs
    {
        /// <summary>
        /// Backing field for ContextData, which is only set in the constructor, so the message
        /// cannot be swapped after the event is built.
        /// </summary>
        private ContextDataMessage _contextDataMessage;
        public ContextDataEventArgs(ContextDataMessage ctxdata)
        {
            ContextData = ctxdata;
        }

        /// <summary>
        /// Message received from Context Data
        /// </summary>
        public ContextDataMessage ContextData
        {
            get { return _contextDataMessage; }
            private set { _contextDataMessage = value; }
        }
    }

    /// <summary>
    /// Sent by context data
    /// </summary>
    [Serializable]
    public class ContextDataMessage
    {
        /// <summary>
        /// Sent by sender. Contexts are unique per conversation
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Assigned name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Sender of context (uri)
        /// </summary>
        public string Sender { get; set; }
        /// <summary>
        /// Intended recipient (empty if to all).
        /// </summary>
        public string Recipient { get; set; }
        /// <summary>
        /// Actual serializable message
        /// </summary>
        public object Message { get; set; }
        /// <summary>
        /// Type of message
        /// </summary>
        private ContextDataType _type;
        /// <summary>
        /// The receiver uses this to tell what kind of message it is, such as Handshake or
        /// ResendInitialContext.
        /// </summary>
        public ContextDataType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        private MoveType _moveType;
        public MoveType MoveType
        {
            get { return _moveType; }
            set { _moveType = value; }
        }

        /// <summary>
        /// Both sending constructors set this to true; the handshake and resend replies overwrite
        /// it with the result of conversationInfo.DeviceSupportsFEC().
        /// </summary>
        public bool IsSupportFEC { get; set; }

        public bool IsAllowFEC { get; set; }

        /// <summary>
        /// Leaves Id, Name and the FEC flags at their defaults (null and false); messages built to
        /// be sent use the constructors below.
        /// </summary>
        public ContextDataMessage() { }

        /// <summary>
        /// Id comes from GuidUtil.GenerateGuid(true); Name stays null unless the caller sets it, as
        /// the handshake replies do.
        /// </summary>
        public ContextDataMessage(string sender, string recipient, object message, ContextDataType type, MoveType moveType = MoveType.Unknown)
        {
            Id = GuidUtil.GenerateGuid(true);
            Sender = sender;
            Recipient = recipient;
            Message = message;
            Type = type;
            MoveType = moveType;
            IsAllowFEC = true;
            IsSupportFEC = true;
        }

        /// <summary>
        /// Same as the constructor above, but also sets Name.
        /// </summary>
        public ContextDataMessage(string name, string sender, string recipient, object message, ContextDataType type, MoveType moveType = MoveType.Unknown)
        {
            Id = GuidUtil.GenerateGuid(true);
            Name = name;
            Sender = sender;
            Recipient = recipient;
            Message = message;
            Type = type;
            MoveType = moveType;
            IsAllowFEC = true;
            IsSupportFEC = true;
        }
    }    



    /// <summary>
    /// Wrapper to simplify sending/receiving context data, as well as handling resending
    /// </summary>
    public class ContextDataWrapper
    {
        //Delegates
        public delegate void ContextDataReceivedHandler(object sender, ContextDataEventArgs args);

        //Context data event from lync event which has had its args processed
        public event ContextDataReceivedHandler ContextDataReceivedEvent;

        //Properties
        public string AppId { get; private set; }

        public bool IsInitiator { get; set; }
        public bool IsGroupCallException { get; set; }
        public bool IsConference { get; set; }

        /// <summary>
        /// The shared conversation state: its Conversation is the channel, Self supplies the sender
        /// URI and name, and HasReceivedInitialRemoteData is set when a peer's initial context
        /// arrives.
        /// </summary>
        private ConversationInfo conversationInfo;

        /// <summary>
        /// Subscribes straight away, so conversationInfo.Conversation must already exist. Until
        /// Deinitialize is called, the conversation's events keep this wrapper reachable and keep
        /// calling it.
        /// </summary>
        public ContextDataWrapper(ConversationInfo conversationInfo_, string appid)
        {
            AppId = appid;
            conversationInfo = conversationInfo_;
            conversationInfo.Conversation.ContextDataReceived += Conversation_ContextDataReceived;
            conversationInfo.Conversation.ContextDataSent += Conversation_ContextDataSent;
            conversationInfo.Conversation.InitialContextSent += Conversation_InitialContextSent;
            conversationInfo.Conversation.InitialContextReceived += Conversation_InitialContextReceived;
        }

        /// <summary>
        /// Unsubscribe failures are logged and swallowed so teardown does not throw; after this the
        /// wrapper raises no more events.
        /// </summary>
        public void Deinitialize()
        {
            try
            {
                conversationInfo.Conversation.ContextDataReceived -= Conversation_ContextDataReceived;
                conversationInfo.Conversation.ContextDataSent -= Conversation_ContextDataSent;
                conversationInfo.Conversation.InitialContextSent -= Conversation_InitialContextSent;
                conversationInfo.Conversation.InitialContextReceived -= Conversation_InitialContextReceived;
            }
            catch (Exception e) { Log.Warning("[ContextDataWrapper::Deinitialize] - " + e.Message); }

        }

        //Event handler. Answers the initial context with a handshake message
        void Conversation_InitialContextReceived(object sender, InitialContextEventArgs e)
        {
            // Several applications can share one conversation, so contexts for any other
            // application id are ignored.
            if (e.ApplicationId != AppId)
            {
                Log.Info("[ContextDataWrapper::Conversation_InitialContextReceived] - different app id. Returning." + e.ApplicationId);
                return;
            }

            Log.Info("[ContextDataWrapper::Conversation_InitialContextReceived] - ");
            
            // Marks that the remote side has started the exchange before replying, so other code
            // reading conversationInfo sees it.
            conversationInfo.HasReceivedInitialRemoteData = true;
            // Sender is the local contact URI and the recipient is empty, meaning all
            // participants; the handshake also advertises whether this device supports FEC.
            ContextDataMessage msg = new ContextDataMessage(conversationInfo.Self.ContactUri, "", "HIContextData", ContextDataType.Handshake, MoveType.Unknown);
            msg.Name = conversationInfo.Self.Name;
            msg.IsSupportFEC = conversationInfo.DeviceSupportsFEC();
            msg.IsAllowFEC = true;
            SendContextMessage(msg);
        }

        void Conversation_InitialContextSent(object sender, InitialContextEventArgs e)
        {
            Log.Debug("[ContextDataWrapper::Conversation_InitialContextSent]");
        }

        void Conversation_ContextDataSent(object sender, ContextEventArgs e)
        {
            Log.Debug("[ContextDataWrapper::Conversation_ContextDataSent] ");
        }

        //Event Handler. Deserializes the message and raises the context data event
        private void Conversation_ContextDataReceived(object sender, ContextEventArgs e)
        {
            // Same application filter as for the initial context: only data sent under AppId is
            // processed.
            if (e.ApplicationId != AppId)
            {
                Log.Info("[ContextDataWrapper::Conversation_InitialContextReceived] - different app id. " + e.ApplicationId);
                return;
            }
            //process on current thread if message is valid
            string message = e.ContextData;

            // An empty packet is treated as a lost initial context, so peers are asked to resend
            // it instead of the data being deserialized.
            if (message.Length == 0)
            {
                Log.Warning("[ContextDataWrapper::Conversation_ContextDataReceived] context data length is 0.. Will ask to resend initial context");
                ContextDataMessage msg = new ContextDataMessage(conversationInfo.Self.ContactUri, "", "HIContextData", ContextDataType.ResendInitialContext, MoveType.Unknown);
                msg.Name = conversationInfo.Self.Name;
                msg.IsSupportFEC = conversationInfo.DeviceSupportsFEC();
                msg.IsAllowFEC = true;
                SendContextMessage(msg);
                return;
            }
            // A null result is logged and dropped, and no event is raised for it.
            ContextDataMessage obj = (ContextDataMessage)Serializer.Deserialize(message);
            if (obj == null)
            {
                Log.Warning(String.Format("[ContextDataWrapper::Conversation_ContextDataReceived] - context object is null"));
                return;
            }
            Log.Info(String.Format("[ContextDataWrapper::Conversation_ContextDataReceived] - Message:{0} Type:{1} MoveType:{2}", obj.Message.ToString(), obj.Type.ToString(), obj.MoveType.ToString()));

            // The event is raised synchronously on the thread that delivered the SDK event, so
            // subscribers that update UI must marshal to the dispatcher themselves.
            RaiseContextDataReceivedEvent(this, new ContextDataEventArgs(obj));
        }

        /// <summary>
        /// Each step has its own try, so a failed initial-context send still lets the handshake go
        /// out. This handshake uses an empty sender, and its FEC flags stay true from the
        /// constructor.
        /// </summary>
        public void OnReinitContext()
        {
            // send initial data
            try
            {
                SendInitialContextMessage();
            }
            catch (Exception e)
            {
                Log.Info("[ContextDataWrapper::OnReinitContext] - " + e.Message);
            }

            try
            {
                // and tell others we are here
                SendContextMessage(new ContextDataMessage("", "", "HI Context Data", ContextDataType.Handshake, MoveType.Unknown));
            }
            catch (Exception e)
            {
                Log.Info("[ContextDataWrapper::OnReinitContext] - " + e.Message);
            }
        }

        /// <summary>
        /// Without the local copy, the last subscriber could unsubscribe between the null check and
        /// the call and cause a NullReferenceException. Listeners always receive the wrapper itself
        /// as sender, not the sender argument.
        /// </summary>
        public void RaiseContextDataReceivedEvent(Object sender, ContextDataEventArgs args)
        {
            // Copy to a temporary variable to be thread-safe.
            ContextDataReceivedHandler contextDataReceivedEvent = ContextDataReceivedEvent;
            if (contextDataReceivedEvent != null)
                contextDataReceivedEvent(this, args);
        }

        /// <summary>
        /// Returns false only when the call throws. A conversation that is not Active is just
        /// logged and still returns true, and true only means the asynchronous send was started.
        /// </summary>
        public bool SendInitialContextMessage()
        {
            bool bResult = true;

            try
            {
                if (conversationInfo.Conversation != null && conversationInfo.Conversation.State == Microsoft.Lync.Model.Conversation.ConversationState.Active)
                {
                    // ApplicationId lets the remote wrapper match this context against its AppId
                    // in Conversation_InitialContextReceived.
                    Dictionary<ContextType, object> dictionary = new Dictionary<ContextType, object>();
                    dictionary.Add(ContextType.ApplicationId, AppId);
                    dictionary.Add(ContextType.ApplicationSessionMode,"Hi_SynoLixPlugin");
                    Log.Info("[ContextDataWrapper::SendInitialContextMessage] - Will send initial context");
                    conversationInfo.Conversation.BeginSendInitialContext(dictionary, ar =>
                    {
                        // Exceptions thrown here occur on the callback thread and bypass the
                        // surrounding catch.
                        conversationInfo.Conversation.EndSendInitialContext(ar);
                    }, null);
                }
                else
                {
                    Log.Warning("[ContextDataWrapper::SendInitialContextMessage] - Cant send context");
                }
            }
            catch (ItemNotFoundException e)
            {
                Log.Error("[ContextDataWrapper::SendInitialContextMessage] - ItemNotFound exception on send initial context: " + e.Message);
                bResult = false;
            }
            catch (Exception e)
            {
                Log.Error(String.Format("[Will throw::SendInitialContextMessage] - >>Message:{0},>>StackTrace:{1},>>InnerException:{2}", e.Message, e.StackTrace, e.InnerException));
                // This text in the message is how an unsupported conference call is detected; it
                // is sensitive to wording and locale of the SDK message.
                if (e.Message.Contains("Specified method is not supported"))
                {
                    IsGroupCallException = true; // Conference call is unsupported
                }
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Serialization runs outside the try, so a serializer exception reaches the caller.
        /// Otherwise the method returns true only when SendContextData started the send.
        /// </summary>
        public bool SendContextMessage(ContextDataMessage ctxmessage)
        {
            bool sent = false;
            if (ctxmessage == null)
            {
                Log.Error("[ContextDataWrapper::SendContextMessage] ctxmessage is null. ");
                return sent;
            }

            //serialize first
            string serialized = Serializer.Serialize(ctxmessage);

            try
            {
                sent = SendContextData(serialized);
                if (sent)
                {
                    Log.Info(String.Format("[ContextDataWrapper::SendContextMessage] - Message:{0} Type:{1} MoveType:{2}", ctxmessage.Message.ToString(), ctxmessage.Type.ToString(), ctxmessage.MoveType.ToString()));
                }


            }
            catch (Exception e)
            {
                Log.Warning("[ContextDataWrapper::SendContextMessage] error while sending context message: " + e.Message);
            }
            return sent;
        }

        /// <summary>
        /// Same as the overload above, but passes extraTypes to the serializer so a Message payload
        /// of a type it doesn't know in advance can be serialized.
        /// </summary>
        public bool SendContextMessage(ContextDataMessage ctxmessage, Type[] extraTypes)
        {
            bool sent = false;
            if (ctxmessage == null)
            {
                Log.Error("[ContextDataWrapper::SendContextMessage extraTypes] ctxmessage is null. ");
                return sent;
            }

            //serialize first
            string serialized = Serializer.Serialize(ctxmessage, extraTypes);

            try
            {
                sent = SendContextData(serialized);
                if (sent)
                {
                    Log.Info(String.Format("[ContextDataWrapper::SendContextMessage] - Message:{0} Type:{1} MoveType:{2}", ctxmessage.Message.ToString(), ctxmessage.Type.ToString(), ctxmessage.MoveType.ToString()));
                }


            }
            catch (Exception e)
            {
                Log.Warning("[ContextDataWrapper::SendContextMessage extraTypes] error while sending context message: " + e.Message);
            }
            return sent;
        }

        /// <summary>
        /// This sends the actual context data message
        /// </summary>
        /// <param name="message"></param>
        private bool SendContextData(string message)
        {
            bool bResult = false;

            // Null and empty strings are rejected before the conversation is touched, and both
            // return false.
            if (message == null)
            {
                Log.Warning("[ContextDataWrapper::SendContextData] - Serialized message was null or empty");
                return false;
            }

            if (message.Length == 0)
            {
                Log.Warning("[ContextDataWrapper::SendContextData] - Serialized message is empty");
                return false;
            }

            try
            {
                if (conversationInfo.Conversation != null && conversationInfo.Conversation.State == Microsoft.Lync.Model.Conversation.ConversationState.Active)
                {
                    // The send is asynchronous. bResult becomes true as soon as
                    // BeginSendContextData returns, before delivery is confirmed, and an exception
                    // from EndSendContextData is raised on the callback thread.
                    conversationInfo.Conversation.BeginSendContextData(AppId,
                    "text/plain", message, ar =>
                    {
                        conversationInfo.Conversation.EndSendContextData(ar);
                    }, null);

                    bResult = true;
                }
                else
                    Log.Write("[ContextDataWrapper::SendContextData]- Cant send context.", Log.LOGTYPE.Warn);
            }
            catch (Exception e)
            {
                // The full serialized message is logged with the error so the failed payload can
                // be inspected.
                Log.Error(String.Format("[ContextDataWrapper::SendContextData] - >>Message:{0}, >>StackTrace:{1}, >>InnerException:{2},  >>Message:{3}", e.Message, e.StackTrace, e.InnerException, message));
                // The same check as in SendInitialContextMessage.
                if (e.Message.Contains("Specified method is not supported"))
                {
                    IsGroupCallException = true; // Conference call is unsupported
                }
                bResult = false;
            }

            return bResult;
        }
    }
}
