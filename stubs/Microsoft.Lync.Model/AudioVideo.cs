// Stand-in for the Lync client SDK (Microsoft.Lync.Model.Conversation.AudioVideo) and the client's
// audio/video call: the state of a conversation's video channel.
using System;
using Microsoft.Lync.Model.Conversation;

namespace Microsoft.Lync.Model.Conversation.AudioVideo
{
    public enum ChannelState
    {
        None,
        Send,
        Receive,
        SendReceive
    }

    public class ChannelStateChangedEventArgs : EventArgs
    {
        public ChannelStateChangedEventArgs(ChannelState oldState, ChannelState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public ChannelState OldState { get; private set; }

        public ChannelState NewState { get; private set; }
    }

    public class VideoChannel
    {
        public event EventHandler<ChannelStateChangedEventArgs> StateChanged;

        public ChannelState State { get; private set; }

        /// <summary>
        /// Video starts (Send, Receive, SendReceive) or stops (None).
        /// </summary>
        public void SetState(ChannelState newState)
        {
            // The SDK's VideoChannel has no public SetState; here a test changes the state, and
            // StateChanged runs at once on the caller's thread.
            ChannelState oldState = State;
            State = newState;
            EventHandler<ChannelStateChangedEventArgs> handler = StateChanged;
            if (handler != null)
            {
                handler(this, new ChannelStateChangedEventArgs(oldState, newState));
            }
        }
    }

    public class AVModality : Modality
    {
        public AVModality()
        {
            VideoChannel = new VideoChannel();
        }

        public VideoChannel VideoChannel { get; private set; }
    }
}
