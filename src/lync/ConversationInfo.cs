/*
 * Wraps one Lync conversation. The constructor records each participant as a ParticipantInfo,
 * selects the local user, takes the audio-video modality's video channel and subscribes to
 * conversation, channel and context-data events. Video starting or stopping, conversation state
 * changes and messages from the far end's program are turned into this class's events for the
 * owner to handle. SetPluginManager must be called before the video channel changes state or a
 * message is sent, since those paths use pluginManager without a null check. The participant list
 * is locked around each read and change, and Dispose detaches every handler and disposes the
 * participants.
 */
using System;
using System.Collections.Generic;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using ucplugin.devicemanager;
using ucplugin.logging;

namespace ucplugin.lync
{
    /// <summary>
    /// One Lync conversation: its participants, its call and video state, and the far-end control
    /// protocol spoken with the far end's copy of the program through context data.
    /// </summary>
    public class ConversationInfo : IDisposable
    {
        #region Delegates
        public delegate void ConversationStateChangedHandler(ConversationState state);
        public delegate void PTZUpdateRequestHandler(object sender, PTZUpdateRequestEventArgs e);
        public delegate void ShowWindowChangedHandler(bool show);
        public delegate void AllowFECChangedHandler(string sender, bool allow, bool showStatus);
        public delegate void SetActiveConversationHandler(string id);
        public delegate void RequestSwitchUserToLocalDelegate();
        public delegate void GroupCallExceptionHandler();
        public delegate void SupportFECStateHandler(string sender, bool supportFEC);
        #endregion

        #region Events
        /// <summary>
        /// Raised for every conversation state change.
        /// </summary>
        public event ConversationStateChangedHandler ConversationStateChanged;
        /// <summary>
        /// Raised only for movement messages from the far end, always with PTZSource_Remote.
        /// </summary>
        public event PTZUpdateRequestHandler PTZUpdateRequestEvent;
        /// <summary>
        /// True when video starts and CanShowUI holds; false when video stops.
        /// </summary>
        public event ShowWindowChangedHandler ShowWindowChanged;
        /// <summary>
        /// showStatus is false for the values carried by a handshake and true for a standalone
        /// AllowFEC message.
        /// </summary>
        public event AllowFECChangedHandler AllowFECChanged;
        /// <summary>
        /// Raised with Id each time the conversation becomes Active.
        /// </summary>
        public event SetActiveConversationHandler SetActiveConversation;
        /// <summary>
        /// Raised when video stops and when the far end says GoodBye.
        /// </summary>
        public event RequestSwitchUserToLocalDelegate RequestSwitchUserToLocal;
        /// <summary>
        /// Raised by SendInitialData when the wrapper reports a group-call exception.
        /// </summary>
        public event GroupCallExceptionHandler GroupCallExceptionEvent;
        /// <summary>
        /// Carries the far end's name and whether its camera supports far-end control; raised on a
        /// handshake, on SupportsFEC and on GoodBye (then with false).
        /// </summary>
        public event SupportFECStateHandler SupportFECStateEvent;
        #endregion

        #region Properties
        /// <summary>
        /// Public as a field as well as through the property, so any outside code that touches it
        /// should lock on the list itself, as this class does, because participant events change
        /// it.
        /// </summary>
        public List<ParticipantInfo> participantInfoList = new List<ParticipantInfo>();

        public List<ParticipantInfo> ParticipantInfoList
        {
            get { return participantInfoList; }
        }

        public Conversation Conversation { get; private set; }

        public string Id { get; private set; }

        public bool IsActive { get; set; }

        /// <summary>
        /// True from construction until Dispose.
        /// </summary>
        public bool IsValid { get; private set; }

        /// <summary>
        /// The far end's program has answered; ContextDataWrapper sets it too.
        /// </summary>
        public bool HasReceivedInitialRemoteData { get; set; }

        /// <summary>
        /// Stays true once video has been seen in this conversation, even after the video stops.
        /// </summary>
        public bool WasInVideoConversation { get; private set; }

        /// <summary>
        /// The local user.
        /// </summary>
        public ParticipantInfo Self { get; private set; }

        public bool IsRemoteUserSupportFEC
        {
            get
            {
                ParticipantInfo remote = GetRemoteParticipant();
                // With no far end known yet, this reads as no support.
                return remote != null && remote.SupportsFEC;
            }
        }

        public bool CanShowUI
        {
            // IsValid is tested first, so once the object is disposed the answer is false without
            // reading the conversation's state.
            get { return IsValid && Conversation.State == ConversationState.Active && IsInVideoConversation(); }
        }

        public bool IsFullScreen
        {
            // Asks Lync's automation for the conversation window on each read; nothing is cached.
            get { return LyncClient.GetAutomation().GetConversationWindow(Conversation).IsFullScreen; }
        }
        #endregion

        /// <summary>
        /// Carries messages to and from the far end's program; created in the constructor and
        /// deinitialized in Dispose.
        /// </summary>
        private readonly ContextDataWrapper contextDataWrapper;
        private readonly VideoChannel videoChannel;
        private LyncPluginManager pluginManager;
        private DeviceManagerWrapper deviceManager;
        /// <summary>
        /// Last seen video state, so that VideoChannel_StateChanged acts only when the conversation
        /// crosses between in-video and not.
        /// </summary>
        private bool inVideo;

        public ConversationInfo(Conversation conversation, string appId, string id)
        {
            Conversation = conversation;
            Id = id;
            IsValid = true;
            // Participants already present are taken here; later ones arrive through
            // ParticipantAdded.
            foreach (Participant participant in conversation.Participants)
            {
                AddParticipant(participant);
            }
            // If no participant IsSelf, Self is null and SelectUser leaves every participant
            // unselected.
            SelectUser(Self);

            videoChannel = ((AVModality)conversation.Modalities[ModalityTypes.AudioVideo]).VideoChannel;
            // Both start from the channel's current state, so a conversation already in video
            // raises no video-start event here.
            inVideo = IsInVideoConversation();
            WasInVideoConversation = inVideo;

            conversation.StateChanged += Conversation_StateChanged;
            conversation.ParticipantAdded += Conversation_ParticipantAdded;
            conversation.ParticipantRemoved += Conversation_ParticipantRemoved;
            videoChannel.StateChanged += VideoChannel_StateChanged;

            contextDataWrapper = new ContextDataWrapper(this, appId);
            contextDataWrapper.ContextDataReceivedEvent += contextDataWrapper_ContextDataReceivedEvent;
            Log.Write("[ConversationInfo] - created " + id, Log.LOGTYPE.Info);
        }

        public void SetPluginManager(LyncPluginManager pluginManager_)
        {
            pluginManager = pluginManager_;
        }

        /// <summary>
        /// Optional: without it, DeviceSupportsFEC answers false.
        /// </summary>
        public void SetDeviceManager(DeviceManagerWrapper deviceManager_)
        {
            deviceManager = deviceManager_;
        }

        public void Dispose()
        {
            Conversation.StateChanged -= Conversation_StateChanged;
            Conversation.ParticipantAdded -= Conversation_ParticipantAdded;
            Conversation.ParticipantRemoved -= Conversation_ParticipantRemoved;
            videoChannel.StateChanged -= VideoChannel_StateChanged;
            contextDataWrapper.ContextDataReceivedEvent -= contextDataWrapper_ContextDataReceivedEvent;
            contextDataWrapper.Deinitialize();
            // The participants are disposed but stay in the list.
            lock (participantInfoList)
            {
                foreach (ParticipantInfo participantInfo in participantInfoList)
                {
                    participantInfo.Dispose();
                }
            }
            // Once this is false, CanShowUI, CanSendContextData and CanSendGoodbye all answer
            // false.
            IsValid = false;
            Log.Write("[ConversationInfo::Dispose] - " + Id, Log.LOGTYPE.Info);
        }

        #region Call state and video
        /// <summary>
        /// The video channel is sending or receiving.
        /// </summary>
        public bool IsInVideoConversation()
        {
            ChannelState state = videoChannel.State;
            // Any other channel state counts as not in video.
            return state == ChannelState.Send || state == ChannelState.Receive || state == ChannelState.SendReceive;
        }

        public Win32Api.RECT GetConversationWindowRect()
        {
            Win32Api.RECT rect;
            // GetWindowRect fills rect with the conversation window's screen coordinates.
            Win32Api.GetWindowRect(LyncClient.GetAutomation().GetConversationWindow(Conversation).Handle, out rect);
            return rect;
        }

        void Conversation_StateChanged(object sender, ConversationStateChangedEventArgs e)
        {
            Log.Write("[ConversationInfo::Conversation_StateChanged] - " + Id + " " + e.NewState.ToString(), Log.LOGTYPE.Info);
            // Every new state is passed on first; becoming Active also names this conversation as
            // the active one.
            RaiseConversationStateChanged(e.NewState);
            if (e.NewState == ConversationState.Active)
            {
                RaiseSetActiveConversation(Id);
            }
        }

        /// <summary>
        /// Video starting sends the initial data and shows the window; video stopping goes back to
        /// the local camera and hides it.
        /// </summary>
        void VideoChannel_StateChanged(object sender, ChannelStateChangedEventArgs e)
        {
            bool nowInVideo = IsInVideoConversation();
            // A move within the same side, for example from Send to SendReceive, changes nothing
            // here.
            if (nowInVideo == inVideo)
            {
                return;
            }
            inVideo = nowInVideo;
            Log.Write("[ConversationInfo::VideoChannel_StateChanged] - " + Id + " video: " + nowInVideo.ToString(), Log.LOGTYPE.Info);
            if (nowInVideo)
            {
                WasInVideoConversation = true;
                SendInitialData();
                // The full-screen watcher runs only while the conversation is in video.
                pluginManager.EnableFullScreenWatcherTimer(true);
                // The window is shown only if CanShowUI also holds, that is, the object is valid
                // and the conversation is Active.
                RaiseShowWindowChanged(CanShowUI);
            }
            else
            {
                pluginManager.EnableFullScreenWatcherTimer(false);
                RaiseRequestSwitchUserToLocal();
                RaiseShowWindowChanged(false);
            }
        }
        #endregion

        #region Participants
        private void AddParticipant(Participant participant)
        {
            ParticipantInfo participantInfo = new ParticipantInfo(participant);
            lock (participantInfoList)
            {
                participantInfoList.Add(participantInfo);
            }
            if (participant.IsSelf)
            {
                // If more than one participant reports IsSelf, the last one added becomes Self.
                Self = participantInfo;
            }
        }

        void Conversation_ParticipantAdded(object sender, ParticipantCollectionChangedEventArgs e)
        {
            AddParticipant(e.Participant);
        }

        void Conversation_ParticipantRemoved(object sender, ParticipantCollectionChangedEventArgs e)
        {
            lock (participantInfoList)
            {
                // Matched by the Lync Participant object itself; a participant that is not in the
                // list is ignored.
                ParticipantInfo removed = participantInfoList.Find(p => p.Participant == e.Participant);
                if (removed != null)
                {
                    participantInfoList.Remove(removed);
                    removed.Dispose();
                }
            }
        }

        /// <summary>
        /// The far end: the first participant that is not the local user.
        /// </summary>
        private ParticipantInfo GetRemoteParticipant()
        {
            lock (participantInfoList)
            {
                // With several other participants, the first in list order counts as the far end:
                // for a list of Self, A and B this returns A.
                return participantInfoList.Find(p => p != Self);
            }
        }
        #endregion

        #region Selected user
        public bool IsSelectedUserLocal()
        {
            // False while no local participant is known.
            return Self != null && Self.IsSelectedUser;
        }

        public string GetSelectedUser()
        {
            lock (participantInfoList)
            {
                ParticipantInfo selected = participantInfoList.Find(p => p.IsSelectedUser);
                return selected == null ? null : selected.Name;
            }
        }

        public string SetSelectedUser(bool isLocal)
        {
            // If the wanted side is missing, for example when there is no far end yet, the
            // selection stays as it is and the current name is returned.
            return SelectUser(isLocal ? Self : GetRemoteParticipant());
        }

        public string SetSelectedUser(string name)
        {
            lock (participantInfoList)
            {
                // An unknown name leaves the selection unchanged, and the first participant with a
                // matching name wins. SelectUser takes the same lock again, which Monitor allows
                // on the same thread.
                return SelectUser(participantInfoList.Find(p => p.Name == name));
            }
        }

        public string ToggleSelectedUser(ref bool isLocal)
        {
            // Switches from local to far end and back. With no far end the selection stays local,
            // and isLocal reports true.
            string name = SelectUser(IsSelectedUserLocal() ? GetRemoteParticipant() : Self);
            // Read after the switch, so that isLocal reports the actual outcome rather than the
            // intended one.
            isLocal = IsSelectedUserLocal();
            return name;
        }

        /// <summary>
        /// Selects the given participant alone; without one the selection stays as it is.
        /// </summary>
        private string SelectUser(ParticipantInfo selected)
        {
            if (selected == null)
            {
                return GetSelectedUser();
            }
            lock (participantInfoList)
            {
                foreach (ParticipantInfo participantInfo in participantInfoList)
                {
                    // Each other participant is cleared, so at most one is selected afterwards.
                    participantInfo.IsSelectedUser = (participantInfo == selected);
                }
            }
            return selected.Name;
        }
        #endregion

        #region Far-end state and sending
        public bool IsRemoteAllowFEC()
        {
            ParticipantInfo remote = GetRemoteParticipant();
            // With no far end known, this reads as allowed.
            return remote == null || remote.AllowFEC;
        }

        /// <summary>
        /// The local default camera supports far-end control.
        /// </summary>
        public bool DeviceSupportsFEC()
        {
            return deviceManager != null && deviceManager.SupportFEC();
        }

        public bool IsGroupCallException()
        {
            // Read from the wrapper on each call.
            return contextDataWrapper.IsGroupCallException;
        }

        /// <summary>
        /// Valid, Active and in video; the far end need not have answered yet.
        /// </summary>
        public bool CanSendContextData()
        {
            return IsValid && Conversation.State == ConversationState.Active && IsInVideoConversation();
        }

        /// <summary>
        /// The goodbye check: valid, Active and the far end has answered.
        /// </summary>
        public bool CanSendGoodbye()
        {
            return IsValid && Conversation.State == ConversationState.Active && HasReceivedInitialRemoteData;
        }

        /// <summary>
        /// The initial context, then a Handshake.
        /// </summary>
        public void SendInitialData()
        {
            contextDataWrapper.OnReinitContext();
            // A group-call exception noted while reinitialising is passed on to listeners.
            if (contextDataWrapper.IsGroupCallException)
            {
                RaiseGroupCallExceptionEvent();
            }
        }

        /// <summary>
        /// Sends a message from the local user to the far end; true when it went out.
        /// </summary>
        public bool SendContextData(object data, ContextDataType type, MoveType moveType = MoveType.Unknown)
        {
            ParticipantInfo remote = GetRemoteParticipant();
            // Self is read without a null check, so the local participant must be known here; with
            // no far end the recipient URI is empty.
            ContextDataMessage message = new ContextDataMessage(Self.Name, Self.ContactUri, remote == null ? "" : remote.ContactUri, data, type, moveType);
            // Every message carries the local camera's support and the local allow setting, so
            // each one keeps the far end up to date.
            message.IsSupportFEC = DeviceSupportsFEC();
            message.IsAllowFEC = pluginManager.AllowFEC;
            return contextDataWrapper.SendContextMessage(message);
        }

        /// <summary>
        /// What the far end's program tells, by the message's type.
        /// </summary>
        void contextDataWrapper_ContextDataReceivedEvent(object sender, ContextDataEventArgs args)
        {
            try
            {
                ContextDataMessage message = args.ContextData;
                // Messages are applied to the first non-local participant; with none, the message
                // is logged and dropped.
                ParticipantInfo remote = GetRemoteParticipant();
                if (remote == null)
                {
                    Log.Warning("[ConversationInfo::contextDataWrapper_ContextDataReceivedEvent] - no far end for " + message.Type.ToString());
                    return;
                }
                switch (message.Type)
                {
                    case ContextDataType.Handshake:
                    // Both a Handshake and an AckHandshake carry the far end's support and allow
                    // flags. Only a Handshake is answered, with an AckHandshake, so the exchange
                    // ends after one round.
                    case ContextDataType.AckHandshake:
                        HasReceivedInitialRemoteData = true;
                        remote.SupportsFEC = message.IsSupportFEC;
                        remote.AllowFEC = message.IsAllowFEC;
                        RaiseSupportFECStateEvent(remote.Name, remote.SupportsFEC);
                        RaiseAllowFECChanged(remote.Name, remote.AllowFEC, false);
                        if (message.Type == ContextDataType.Handshake)
                        {
                            SendContextData(true, ContextDataType.AckHandshake);
                        }
                        break;
                    case ContextDataType.SupportsFEC:
                        // The payload is cast to bool; a payload of any other type throws, and the
                        // catch below logs it.
                        remote.SupportsFEC = (bool)message.Message;
                        RaiseSupportFECStateEvent(remote.Name, remote.SupportsFEC);
                        break;
                    case ContextDataType.AllowFEC:
                        remote.AllowFEC = (bool)message.Message;
                        RaiseAllowFECChanged(remote.Name, remote.AllowFEC, true);
                        break;
                    case ContextDataType.GoodBye:
                        // Resets the far end to unsupported and unanswered, so CanSendGoodbye
                        // stays false until a new handshake, then moves the view back to the local
                        // user.
                        remote.SupportsFEC = false;
                        HasReceivedInitialRemoteData = false;
                        RaiseSupportFECStateEvent(remote.Name, false);
                        RaiseRequestSwitchUserToLocal();
                        break;
                    case ContextDataType.ResendInitialContext:
                        SendInitialData();
                        break;
                    case ContextDataType.PanLeft:
                    case ContextDataType.PanRight:
                    case ContextDataType.TiltUp:
                    case ContextDataType.TiltDown:
                    case ContextDataType.ZoomIn:
                    case ContextDataType.ZoomOut:
                        // The movement members share numbers with CameraPTZType, so the cast keeps
                        // the movement: PanLeft 0 stays PanLeft 0.
                        RaisePTZUpdateRequestEvent(new PTZUpdateRequestEventArgs((CameraPTZType)message.Type, message.MoveType, PTZSource.PTZSource_Remote));
                        break;
                }
            }
            catch (Exception e)
            {
                // A failure while handling one message is only logged; the event source sees no
                // exception.
                Log.Write("[ConversationInfo::contextDataWrapper_ContextDataReceivedEvent] - " + e.Message, Log.LOGTYPE.Error);
            }
        }
        #endregion

        #region Raise events
        private void RaiseConversationStateChanged(ConversationState state)
        {
            // Each Raise method copies the delegate first, so a handler removed in between cannot
            // leave a null to invoke.
            ConversationStateChangedHandler handler = ConversationStateChanged;
            if (handler != null)
            {
                handler(state);
            }
        }

        private void RaisePTZUpdateRequestEvent(PTZUpdateRequestEventArgs e)
        {
            PTZUpdateRequestHandler handler = PTZUpdateRequestEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void RaiseShowWindowChanged(bool show)
        {
            ShowWindowChangedHandler handler = ShowWindowChanged;
            if (handler != null)
            {
                handler(show);
            }
        }

        private void RaiseAllowFECChanged(string sender, bool allow, bool showStatus)
        {
            AllowFECChangedHandler handler = AllowFECChanged;
            if (handler != null)
            {
                handler(sender, allow, showStatus);
            }
        }

        private void RaiseSetActiveConversation(string id)
        {
            SetActiveConversationHandler handler = SetActiveConversation;
            if (handler != null)
            {
                handler(id);
            }
        }

        private void RaiseRequestSwitchUserToLocal()
        {
            RequestSwitchUserToLocalDelegate handler = RequestSwitchUserToLocal;
            if (handler != null)
            {
                handler();
            }
        }

        private void RaiseGroupCallExceptionEvent()
        {
            GroupCallExceptionHandler handler = GroupCallExceptionEvent;
            if (handler != null)
            {
                handler();
            }
        }

        private void RaiseSupportFECStateEvent(string sender, bool supportFEC)
        {
            SupportFECStateHandler handler = SupportFECStateEvent;
            if (handler != null)
            {
                handler(sender, supportFEC);
            }
        }
        #endregion
    }
}
