/*
 * Runs the plugin's LyncPluginManager end to end from xunit tests. Each Harness starts and signs
 * in the in-process Lync client, sets the client's camera, and hooks one recording handler to each
 * manager event, so tests assert on one shared list of event strings. A test builds a Harness,
 * opens a call with StartCall or StartVideoCall (StartCall also plays the far end's handshake),
 * plays far-end messages with FarEnd, then reads what went out with Sent or LastSent. Parallel
 * runs are off because the running client, the cameras environment variable and the AllowFEC
 * setting are all process-wide.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using ucplugin.lync;
using ucplugin.util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The camera stand-in's hardware side: what a test does to the cameras.
/// </summary>
static class Camera
{
    [DllImport("FarEndControlLib.dll")]
    public static extern int PressFarEndButton(int deviceId, int hidCode);

    [DllImport("FarEndControlLib.dll")]
    public static extern int PlugCamera(int id, int pid, string name, int zmin, int zmax, int zstep, int zdef);

    [DllImport("FarEndControlLib.dll")]
    public static extern int UnplugCamera(int id, int notify);

    [DllImport("FarEndControlLib.dll")]
    public static extern int SendExitMessage();

    [DllImport("FarEndControlLib.dll")]
    public static extern int GetCameraPosition(int id, out int pan, out int tilt, out int move);

    [DllImport("FarEndControlLib.dll")]
    public static extern int GetZoom(int id, out int zoom);

    /// <summary>
    /// Asserts the native call returned 0, then returns pan, tilt and move in that order.
    /// </summary>
    public static int[] Position(int id)
    {
        int pan, tilt, move;
        Assert.Equal(0, GetCameraPosition(id, out pan, out tilt, out move));
        return new[] { pan, tilt, move };
    }

    public static int Zoom(int id)
    {
        int zoom;
        Assert.Equal(0, GetZoom(id, out zoom));
        return zoom;
    }
}

/// <summary>
/// The user's Lync client with a signed-in user, the cameras, and a LyncPluginManager subscribed to
/// as MainWindow.InitializePlugin does, one handler per event, each recording what it saw.
/// </summary>
sealed class Harness : IDisposable
{
    /// <summary>
    /// The name in this entry is ColossusName, so by default the client's active camera names the
    /// camera listed here.
    /// </summary>
    public const string Colossus = "5,2120,Jalrofen Colossus Camera,100,200,10,100";
    public const string ColossusName = "Jalrofen Colossus Camera";
    public const int NoMove = -1;
    /// <summary>
    /// AppSettings gives null for a missing key, and FarEnd then sends with a null application id.
    /// </summary>
    public static readonly string AppId = ConfigurationManager.AppSettings["appid"];
    public static readonly Contact FarEndContact = new Contact("sip:far@example.com", "Far End");

    /// <summary>
    /// Every read and write takes a lock, since handlers may fire on other threads while WaitFor
    /// polls from the test thread.
    /// </summary>
    private readonly List<string> events = new List<string>();

    public Harness(string cameras = Colossus, string clientCamera = ColossusName, bool savedAllowFEC = true)
    {
        // The cameras variable, client start, sign-in, active camera and saved setting all come
        // before LyncPluginManager is built, so its construction sees that state.
        Environment.SetEnvironmentVariable("FARENDCONTROL_CAMERAS", cameras);
        // Start exits any client left by an earlier test, which raises ClientDisconnected on it,
        // so each Harness gets a fresh client.
        Client = LyncClient.Start();
        Client.SignIn("sip:me@example.com", "Me");
        Client.DeviceManager.SetActiveVideoDevice(clientCamera);
        SavedAllowFEC = savedAllowFEC;

        Manager = new LyncPluginManager();
        Manager.SetClientExitedCallback(state => Record("ClientExited:" + state), true);
        Manager.DeviceStateChanged += enable => Record("DeviceStateChanged:" + enable);
        Manager.ShowWindowChanged += show => Record("ShowWindowChanged:" + show);
        Manager.AllowFECStateChanged += (sender, enable) => Record("AllowFECStateChanged:" + sender + ":" + enable);
        // Only enable is recorded, so tests match "UpdateToggleEvent:True" or
        // "UpdateToggleEvent:False", as StartCall does.
        Manager.UpdateToggleEvent += (enable, quiet) => Record("UpdateToggleEvent:" + enable);
        Manager.CallEndedEvent += () => Record("CallEnded");
        // Only the message is kept; showIcon is dropped, and HasStatusStartingWith matches on the
        // message's start.
        Manager.DisplayStatusRequest += (message, showIcon) => Record("DisplayStatus:" + message);
        Manager.GroupCallExceptionEvent += () => Record("GroupCallException");
        Manager.RemoteToggleChanged += toggle =>
        {
            // SetSelectedUser runs before the record, so a test waiting on
            // "RemoteToggleChanged:..." knows the selection is already made.
            Manager.SetSelectedUser(toggle);
            Record("RemoteToggleChanged:" + toggle);
        };
        Manager.RemoteToggleSwitched += () => Record("RemoteToggleSwitched");
        Manager.UpdateAllowRemote += allow => Record("UpdateAllowRemote:" + allow);
        Manager.FarEndResetRequestEvent += () => Record("FarEndResetRequest");
        Manager.ExitMessageEvent += () => Record("ExitMessage");
        Manager.ConversationWindowWindowedStateChanged += fullscreen => Record("FullScreen:" + fullscreen);
    }

    public LyncClient Client { get; set; }

    public LyncPluginManager Manager { get; private set; }

    /// <summary>
    /// The AllowFEC user setting, as LyncPluginManager reads and saves it.
    /// </summary>
    public static bool SavedAllowFEC
    {
        // Works on the live Settings.Default object through reflection; the cast throws if
        // AllowFEC is not a bool, and nothing here calls Save, so only the in-memory value
        // changes.
        get { return (bool)SettingsProperty.GetValue(Settings); }
        set { SettingsProperty.SetValue(Settings, value); }
    }

    private static object Settings
    {
        // If the plugin's assembly has no ucplugin.Properties.Settings type, GetType returns null
        // and this throws NullReferenceException.
        get { return typeof(LyncPluginManager).Assembly.GetType("ucplugin.Properties.Settings").GetProperty("Default").GetValue(null); }
    }

    private static PropertyInfo SettingsProperty
    {
        get { return Settings.GetType().GetProperty("AllowFEC"); }
    }

    public void Record(string e)
    {
        lock (events)
        {
            events.Add(e);
        }
    }

    public int Count(string e)
    {
        lock (events)
        {
            // Counts exact matches only: "DisplayStatus:Ready" is not counted for "DisplayStatus".
            return events.Count(x => x == e);
        }
    }

    public bool Has(string e)
    {
        return Count(e) > 0;
    }

    public bool HasStatusStartingWith(string text)
    {
        lock (events)
        {
            // The "DisplayStatus:" prefix is added here; an empty text matches any recorded
            // status.
            return events.Any(x => x.StartsWith("DisplayStatus:" + text));
        }
    }

    public void Clear()
    {
        lock (events)
        {
            events.Clear();
        }
    }

    /// <summary>
    /// Waits for one of the code's own timers or threads, at most timeoutMs.
    /// </summary>
    public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
    {
        // Polls every 20 ms. With timeoutMs 0 the condition is still checked once, and gets one
        // more check if the clock has not yet passed end.
        DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
            {
                return false;
            }
            Thread.Sleep(20);
        }
        return true;
    }

    public bool WaitForEvent(string e, int timeoutMs = 5000)
    {
        return WaitFor(() => Has(e), timeoutMs);
    }

    public static VideoChannel Video(Conversation conversation)
    {
        // The cast throws InvalidCastException if the AudioVideo entry is not an AVModality.
        return ((AVModality)conversation.Modalities[ModalityTypes.AudioVideo]).VideoChannel;
    }

    /// <summary>
    /// A one-to-one call with video; the far end's program answers the handshake.
    /// </summary>
    public Conversation StartCall(bool farEndSupportsFEC = true)
    {
        Conversation conversation = StartVideoCall(FarEndContact);
        // StartCall fails the test if no UpdateToggleEvent carrying the FEC support claimed here
        // arrives within WaitForEvent's 5 s default.
        FarEnd(conversation, ContextDataType.Handshake, "HI", MoveType.Unknown, farEndSupportsFEC);
        Assert.True(WaitForEvent("UpdateToggleEvent:" + farEndSupportsFEC));
        return conversation;
    }

    public Conversation StartVideoCall(params Contact[] others)
    {
        // AddConversation throws InvalidOperationException unless the client is signed in, which
        // the constructor has done.
        Conversation conversation = Client.ConversationManager.AddConversation(others);
        // The conversation goes Active before video reaches SendReceive; each change raises its
        // event at once on this thread.
        conversation.SetState(ConversationState.Active);
        Video(conversation).SetState(ChannelState.SendReceive);
        return conversation;
    }

    public void SwitchToRemote()
    {
        // Passing false is what should raise RemoteToggleChanged:False; the handler above calls
        // SetSelectedUser(false) before recording it.
        Manager.SetFarEndControlStatus(false);
        Assert.True(WaitForEvent("RemoteToggleChanged:False"));
    }

    /// <summary>
    /// The far end's program sends a message.
    /// </summary>
    public static void FarEnd(Conversation conversation, ContextDataType type, object message, MoveType moveType = MoveType.Unknown, bool supportsFEC = true, bool allowsFEC = true)
    {
        // The sender is FarEndContact and the receiver is the URI the constructor signed in with.
        // ReceiveContextData raises ContextDataReceived at once with content type text/plain.
        ContextDataMessage data = new ContextDataMessage("Far End", FarEndContact.Uri, "sip:me@example.com", message, type, moveType);
        data.IsSupportFEC = supportsFEC;
        data.IsAllowFEC = allowsFEC;
        conversation.ReceiveContextData(AppId, Serializer.Serialize(data));
    }

    /// <summary>
    /// What the program sent to the far end, read as the far end reads it.
    /// </summary>
    public static List<ContextDataMessage> Sent(Conversation conversation)
    {
        // Covers only BeginSendContextData sends, not initial contexts; the cast throws if any
        // entry deserializes to another type.
        return conversation.GetSentContextData().Select(e => (ContextDataMessage)Serializer.Deserialize(e.ContextData)).ToList();
    }

    /// <summary>
    /// "Type/MoveType" of each message, in order.
    /// </summary>
    public static string Describe(IEnumerable<ContextDataMessage> messages)
    {
        // A Handshake message with MoveType Unknown gives "Handshake/Unknown"; an empty sequence
        // gives "".
        return string.Join(" ", messages.Select(m => m.Type + "/" + m.MoveType));
    }

    public static ContextDataMessage LastSent(Conversation conversation)
    {
        // Last throws InvalidOperationException when nothing was sent.
        return Sent(conversation).Last();
    }

    public void Dispose()
    {
        // The manager is deinitialized before the client exits; Exit also clears the static
        // running client, so GetClient throws until the next Harness starts one.
        Manager.Deinitialize();
        Client.Exit();
    }
}
