// Stand-in for the Lync client SDK (Microsoft.Lync.Model.Extensibility and .Conference) and the
// client's conversation windows and conference rule.
using System;
using System.Threading;

namespace Microsoft.Lync.Model.Extensibility
{
    public class ConversationWindow
    {
        private static int lastHandle = 0;

        public ConversationWindow()
        {
            Handle = new IntPtr(Interlocked.Increment(ref lastHandle));
        }

        public IntPtr Handle { get; private set; }

        public bool IsFullScreen { get; private set; }

        /// <summary>
        /// The user puts the window in or out of full screen.
        /// </summary>
        public void SetFullScreen(bool fullScreen)
        {
            IsFullScreen = fullScreen;
        }
    }

    public class Automation
    {
        public ConversationWindow GetConversationWindow(Conversation.Conversation conversation)
        {
            return conversation.Window;
        }
    }
}

namespace Microsoft.Lync.Model.Conference
{
    public static class ConferenceDetector
    {
        /// <summary>
        /// More than two participants make a conversation a conference.
        /// </summary>
        public static bool IsConference(Conversation.Conversation conversation)
        {
            return conversation.Participants.Count > 2;
        }
    }
}
