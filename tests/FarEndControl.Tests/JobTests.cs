/*
 * Drives LyncPluginManager through a Harness the way the main window would, one test per job, and
 * asserts on the manager's state, the camera's pan, tilt and zoom, the context messages sent on a
 * call, and the event strings the harness records. Each test builds its own Harness in a using
 * block, so cameras, client and recorded events from one test are disposed before the next. Has
 * checks events already recorded when a call returns, and WaitForEvent polls for ones that arrive
 * later. The first test also starts a second time in a separate AppDomain with an edited
 * configuration file.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using Microsoft.Win32;
using ucplugin.lync;
using Xunit;

/// <summary>
/// One test a job, driven through LyncPluginManager as MainWindow drives it.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Camera descriptors of device number, product id and name, joined with semicolons when the
    /// Harness is given several.
    /// </summary>
    private const string Orbit = "7,2116,Jalrofen Orbit Camera";
    private const string Generic = "9,2000,Generic USB Camera";

    [Fact]
    public void StartFindsClientRegistersContextReadsSettingAndTakesClientCameraByKeyword()
    {
        // The client's camera is "Orbit Cam HD", which matches no plugged name exactly, so the
        // Orbit is expected to be chosen by keyword; the saved allow setting starts as false and
        // must be read back as false.
        using (Harness h = new Harness(Harness.Colossus + ";" + Orbit + ";" + Generic, "Orbit Cam HD", savedAllowFEC: false))
        {
            Assert.True(h.Manager.ClientIsReady);
            // The context registration lives under the current user, at the configured subkey plus
            // the application id, and its Name value must equal the configured context name.
            string key = ConfigurationManager.AppSettings["subkey"] + "\\" + Harness.AppId;
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(key))
            {
                Assert.Equal(ConfigurationManager.AppSettings["contextname"], rk.GetValue("Name"));
            }
            Assert.False(h.Manager.AllowFEC);
            Assert.Equal("Orbit Cam HD", h.Manager.GetDefaultCameraName());
            Assert.True(h.Manager.IsSupportedCamera());
            Assert.True(h.Manager.CanEnablePTZ());
            // The Orbit, not the Colossus, was taken: it has no remote toggle.
            Assert.False(h.Manager.IsDeviceSupportRemoteToggle());
        }

        // A devices setting that is no number leaves the program running without cameras.
        string config = Path.Combine(Path.GetTempPath(), "FarEndControl.Tests.baddevices.config");
        // Copies the running configuration with the numeric devices value swapped for text; the
        // replacement only takes effect if the entry is written exactly as matched here.
        File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile).Replace("\"devices\" value=\"2103\"", "\"devices\" value=\"Colossus\""));
        AppDomainSetup setup = new AppDomainSetup();
        setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
        setup.ConfigurationFile = config;
        // A separate domain is needed because ConfigurationManager reads the configuration file of
        // the current AppDomain, and only a new domain can be given the edited one.
        AppDomain domain = AppDomain.CreateDomain("bad devices setting", null, setup);
        try
        {
            // DoCallBack runs the static method inside the other domain and cannot return a value,
            // so the result comes back through SetData and GetData.
            domain.DoCallBack(StartWithoutCameras);
            // GetData returns object, so the boxed bool is compared with false.
            Assert.Equal(false, domain.GetData("supported"));
        }
        finally
        {
            // Runs even when the assertion fails, so neither the domain nor the temporary file
            // outlives the test.
            AppDomain.Unload(domain);
            File.Delete(config);
        }
    }

    private static void StartWithoutCameras()
    {
        using (Harness h = new Harness())
        {
            // False when either the manager did not initialize or no supported camera was taken.
            AppDomain.CurrentDomain.SetData("supported", h.Manager.Initialized && h.Manager.IsSupportedCamera());
        }
    }

    [Fact]
    public void ButtonsMoveAndZoomTheLocalCamera()
    {
        using (Harness h = new Harness())
        {
            h.Manager.HandlePTZRequest(CameraPTZType.PanLeft, MoveType.Start);
            // Position returns pan, tilt and the running move; Start only sets the move, and the
            // step is counted when it stops, giving -1 pan and +1 tilt after the two pairs.
            Assert.Equal(new[] { 0, 0, (int)CameraPTZType.PanLeft }, Camera.Position(5));
            h.Manager.HandlePTZRequest(CameraPTZType.PanLeft, MoveType.Stop);
            h.Manager.HandlePTZRequest(CameraPTZType.TiltUp, MoveType.Start);
            h.Manager.HandlePTZRequest(CameraPTZType.TiltUp, MoveType.Stop);
            Assert.Equal(new[] { -1, 1, Harness.NoMove }, Camera.Position(5));

            h.Manager.HandlePTZRequest(CameraPTZType.ZoomIn, MoveType.Start);
            // Zoom keeps running after Start without further calls, so the test polls until it
            // reaches 200, where it halts.
            Assert.True(Harness.WaitFor(() => Camera.Zoom(5) == 200));
            h.Manager.HandlePTZRequest(CameraPTZType.ZoomIn, MoveType.Stop);
            h.Manager.HandlePTZRequest(CameraPTZType.ZoomOut, MoveType.Start);
            Assert.True(Harness.WaitFor(() => Camera.Zoom(5) == 100));
            h.Manager.HandlePTZRequest(CameraPTZType.ZoomOut, MoveType.Stop);

            // The client dropping its camera mid-zoom leaves the running zoom on its camera.
            h.Manager.HandlePTZRequest(CameraPTZType.ZoomIn, MoveType.Start);
            Assert.True(Harness.WaitFor(() => Camera.Zoom(5) > 100));
            // Clearing the client's camera mid-zoom does not stop the zoom already running on
            // camera 5.
            h.Client.DeviceManager.SetActiveVideoDevice(null);
            Assert.True(Harness.WaitFor(() => Camera.Zoom(5) == 200));
        }
    }

    [Fact]
    public void CamerasComingAndGoingUpdateThePTZButtons()
    {
        using (Harness h = new Harness())
        {
            // PlugCamera returns 0 on success; the state change arrives later, so the test waits
            // for it.
            Assert.Equal(0, Camera.PlugCamera(7, 2116, "Jalrofen Orbit Camera", 100, 500, 10, 100));
            Assert.True(h.WaitForEvent("DeviceStateChanged:True"));

            // Dropping earlier events means the next Has only sees what the following step raised.
            h.Clear();
            h.Client.DeviceManager.SetActiveVideoDevice("Jalrofen Orbit Camera");
            Assert.True(h.Has("DeviceStateChanged:True"));
            Assert.False(h.Manager.IsDeviceSupportRemoteToggle());

            h.Clear();
            // Unplugging the active Orbit leaves no camera for PTZ.
            Assert.Equal(0, Camera.UnplugCamera(7, 1));
            Assert.True(h.WaitForEvent("DeviceStateChanged:False"));
            Assert.False(h.Manager.CanEnablePTZ());

            h.Clear();
            // With no client camera the window is hidden and the device state goes false at once.
            h.Client.DeviceManager.SetActiveVideoDevice(null);
            Assert.True(h.Has("ShowWindowChanged:False"));
            Assert.True(h.Has("DeviceStateChanged:False"));

            // A camera going while the client has none.
            h.Clear();
            // Even with no client camera, unplugging device 5 still raises a device state event.
            Assert.Equal(0, Camera.UnplugCamera(5, 1));
            Assert.True(h.WaitForEvent("DeviceStateChanged:False"));
        }
    }

    [Fact]
    public void VideoCallHandshakesWithTheFarEnd()
    {
        using (Harness h = new Harness())
        {
            Conversation call = h.StartCall();
            // Starting a call sends exactly one initial context, tagged with the application id.
            InitialContextEventArgs initial = call.GetSentInitialContexts().Single();
            Assert.Equal(Harness.AppId, initial.ApplicationId);
            // Messages are described as Type/MoveType; the handshake and its acknowledgement carry
            // no move.
            Assert.Equal("Handshake/Unknown AckHandshake/Unknown", Harness.Describe(Harness.Sent(call)));
            ContextDataMessage ack = Harness.LastSent(call);
            Assert.Equal("sip:me@example.com", ack.Sender);
            Assert.Equal(Harness.FarEndContact.Uri, ack.Recipient);
            // The acknowledgement goes from the signed-in user to the far end and says far-end
            // control is supported.
            Assert.True(ack.IsSupportFEC);
            Assert.True(h.Has("ShowWindowChanged:True"));
            Assert.True(h.Manager.CanEnableRemoteToggle());

            // The initial context is ended as it was begun.
            ContextDataWrapper wrapper = new ContextDataWrapper(h.Manager.GetActiveConversationInfo(), Harness.AppId);
            Assert.True(wrapper.SendInitialContextMessage());
            wrapper.Deinitialize();
        }
    }

    [Fact]
    public void SwitchingToRemoteFlipsTheCameraAndSelectsTheFarEnd()
    {
        using (Harness h = new Harness())
        {
            h.StartCall();
            h.SwitchToRemote();
            Assert.Equal("Far End", h.Manager.GetSelectedUser());
            Assert.False(h.Manager.IsSelectedUserLocal());

            // Passing true returns to local mode, so the selected user goes back to "Me".
            h.Manager.SetFarEndControlStatus(true);
            Assert.True(h.WaitForEvent("RemoteToggleChanged:True"));
            Assert.Equal("Me", h.Manager.GetSelectedUser());
            Assert.True(h.Manager.IsSelectedUserLocal());
        }
    }

    [Fact]
    public void RemotePTZGoesToTheFarEndUnlessItDisallows()
    {
        using (Harness h = new Harness())
        {
            Conversation call = h.StartCall();
            h.SwitchToRemote();
            h.Manager.HandlePTZRequest(CameraPTZType.TiltUp, MoveType.Start);
            h.Manager.HandlePTZRequest(CameraPTZType.TiltUp, MoveType.Stop);
            // Skip(2) passes over the handshake and acknowledgement; in remote mode the requests
            // become messages and the local camera stays put.
            Assert.Equal("TiltUp/Start TiltUp/Stop", Harness.Describe(Harness.Sent(call).Skip(2)));
            Assert.Equal(new[] { 0, 0, Harness.NoMove }, Camera.Position(5));

            // Once the far end says it disallows control, a request sends nothing and a status
            // line explains why.
            Harness.FarEnd(call, ContextDataType.AllowFEC, false);
            int sent = Harness.Sent(call).Count;
            h.Manager.HandlePTZRequest(CameraPTZType.PanLeft, MoveType.Start);
            Assert.Equal(sent, Harness.Sent(call).Count);
            Assert.True(h.HasStatusStartingWith("Remote user Allow remote setting is disabled"));
        }
    }

    [Fact]
    public void FarEndPTZMovesTheLocalCameraOnlyWhenAllowed()
    {
        using (Harness h = new Harness())
        {
            Conversation call = h.StartCall();
            // A far-end request moves the local camera just as a button would: Start sets the
            // move, Stop commits one pan step to the right.
            Harness.FarEnd(call, ContextDataType.PanRight, 1, MoveType.Start);
            Assert.Equal(new[] { 0, 0, (int)CameraPTZType.PanRight }, Camera.Position(5));
            Harness.FarEnd(call, ContextDataType.PanRight, 1, MoveType.Stop);
            Assert.Equal(new[] { 1, 0, Harness.NoMove }, Camera.Position(5));

            // With local control disallowed, an incoming request leaves the camera still and is
            // answered with one AllowFEC message carrying false.
            h.Manager.AllowFEC = false;
            int sent = Harness.Sent(call).Count;
            Harness.FarEnd(call, ContextDataType.TiltDown, 1, MoveType.Start);
            Assert.Equal(new[] { 1, 0, Harness.NoMove }, Camera.Position(5));
            Assert.Equal(sent + 1, Harness.Sent(call).Count);
            ContextDataMessage answer = Harness.LastSent(call);
            Assert.Equal(ContextDataType.AllowFEC, answer.Type);
            Assert.Equal(false, answer.Message);
        }
    }

    [Fact]
    public void AllowFarEndControlIsExchangedWithTheFarEnd()
    {
        using (Harness h = new Harness())
        {
            Conversation call = h.StartCall();
            // Changing the setting during a call tells the far end at once, with false in both the
            // message and its flag.
            h.Manager.AllowFEC = false;
            ContextDataMessage told = Harness.LastSent(call);
            Assert.Equal(ContextDataType.AllowFEC, told.Type);
            Assert.Equal(false, told.Message);
            Assert.False(told.IsAllowFEC);

            // The far end's choice is kept on the conversation and reported with the far end's
            // name.
            Harness.FarEnd(call, ContextDataType.AllowFEC, false);
            Assert.True(h.Has("AllowFECStateChanged:Far End:False"));
            Assert.False(h.Manager.GetActiveConversationInfo().IsRemoteAllowFEC());
        }
    }

    [Fact]
    public void RestoreResetsCameraAndAllowAndSaveStoresIt()
    {
        using (Harness h = new Harness())
        {
            // Without a move type each request is one step: zoom goes from 100 to 125 and pan
            // moves left by one.
            h.Manager.HandlePTZRequest(CameraPTZType.ZoomIn);
            h.Manager.HandlePTZRequest(CameraPTZType.PanLeft);
            h.Manager.AllowFEC = false;
            Assert.Equal(125, Camera.Zoom(5));

            // Restore puts zoom back to 100, centres pan and tilt, allows control again and raises
            // the update event.
            h.Manager.RestoreSettings();
            Assert.Equal(100, Camera.Zoom(5));
            Assert.Equal(new[] { 0, 0, Harness.NoMove }, Camera.Position(5));
            Assert.True(h.Manager.AllowFEC);
            Assert.True(h.Has("UpdateAllowRemote:True"));

            // Set to false first so the assertion shows that SaveSettings wrote true, after which
            // nothing is dirty.
            Harness.SavedAllowFEC = false;
            h.Manager.SaveSettings();
            Assert.True(Harness.SavedAllowFEC);
            Assert.False(h.Manager.IsDirty);
        }
    }

    [Fact]
    public void CameraFarEndButtonsDriveTheFarEndInRemoteMode()
    {
        using (Harness h = new Harness())
        {
            Conversation call = h.StartCall();
            h.SwitchToRemote();
            int before = Harness.Sent(call).Count;
            // In remote mode the camera's far-end buttons are sent as messages, and STOP ends the
            // move that was started.
            Camera.PressFarEndButton(5, (int)HID_FAREND.HID_FAREND_PANLEFT);
            Camera.PressFarEndButton(5, (int)HID_FAREND.HID_FAREND_STOP);
            Assert.Equal("PanLeft/Start PanLeft/Stop", Harness.Describe(Harness.Sent(call).Skip(before)));

            Camera.PressFarEndButton(5, (int)HID_FAREND.HID_FAREND_LOCALREMOTE_SWITCH);
            Assert.True(h.WaitForEvent("RemoteToggleSwitched"));
        }
    }

    [Fact]
    public void ClientExitingAndComingBackRebuildsConversations()
    {
        using (Harness h = new Harness())
        {
            Conversation call = h.StartCall();
            // Exit says goodbye on the call, drops the conversation and hides the window; with no
            // client, ObtainClient fails.
            h.Client.Exit();
            Assert.True(h.Has("ClientExited:Exited"));
            Assert.True(h.Has("ShowWindowChanged:False"));
            Assert.Equal(ContextDataType.GoodBye, Harness.LastSent(call).Type);
            Assert.Null(h.Manager.GetActiveConversationInfo());
            Assert.False(h.Manager.ObtainClient());

            // A new client with an active conversation lets ObtainClient rebuild the conversation
            // info and send one initial context on it.
            h.Client = LyncClient.Start();
            h.Client.SignIn("sip:me@example.com", "Me");
            Conversation again = h.Client.ConversationManager.AddConversation(Harness.FarEndContact);
            again.SetState(ConversationState.Active);
            Assert.True(h.Manager.ObtainClient());
            Assert.True(h.Has("ClientExited:SignedIn"));
            Assert.Equal(ClientState.SignedIn, h.Manager.GetClientState());
            Assert.Same(again, h.Manager.GetActiveConversationInfo().Conversation);
            Assert.Single(again.GetSentInitialContexts());

            h.Clear();
            // Signing out hides the window.
            h.Client.SignOut();
            Assert.True(h.Has("ShowWindowChanged:False"));
        }
    }

    [Fact]
    public void CallEndingSaysGoodbyeAndGoesBackToLocal()
    {
        using (Harness h = new Harness())
        {
            Conversation call = h.StartCall();
            h.SwitchToRemote();
            h.Clear();
            // Removing the call in remote mode says goodbye, switches back to local and hides the
            // window.
            h.Client.ConversationManager.RemoveConversation(call);
            Assert.Equal(ContextDataType.GoodBye, Harness.LastSent(call).Type);
            Assert.True(h.WaitForEvent("RemoteToggleChanged:True"));
            Assert.True(h.Has("ShowWindowChanged:False"));

            Conversation next = h.Client.ConversationManager.AddConversation(Harness.FarEndContact);
            // A conversation that ends raises CallEnded.
            next.SetState(ConversationState.Terminated);
            Assert.True(h.Has("CallEnded"));
        }
    }

    [Fact]
    public void GroupCallIsRefused()
    {
        using (Harness h = new Harness())
        {
            // A video call with two other parties is refused with a group call event.
            h.StartVideoCall(Harness.FarEndContact, new Contact("sip:third@example.com", "Third"));
            Assert.True(h.Has("GroupCallException"));
        }
    }

    [Fact]
    public void NinthFailedPTZRequestInARowAsksForAResetOnce()
    {
        using (Harness h = new Harness())
        {
            // One working move first, then the camera is unplugged so every later request fails.
            h.Manager.HandlePTZRequest(CameraPTZType.PanLeft, MoveType.Start);
            h.Manager.HandlePTZRequest(CameraPTZType.PanLeft, MoveType.Stop);
            Camera.UnplugCamera(5, 0);
            for (int i = 0; i < 8; i++)
            {
                h.Manager.HandlePTZRequest(CameraPTZType.PanLeft, MoveType.Start);
            }
            // Eight failures in a row are not yet enough.
            Assert.False(h.Has("FarEndResetRequest"));
            for (int i = 0; i < 12; i++)
            {
                h.Manager.HandlePTZRequest(CameraPTZType.PanLeft, MoveType.Start);
            }
            // Across the next twelve failures the reset is asked for exactly once, not on each
            // failure past the eighth.
            Assert.Equal(1, h.Count("FarEndResetRequest"));
        }
    }

    [Fact]
    public void DeviceExitMessageIsPassedOn()
    {
        using (Harness h = new Harness())
        {
            // SendExitMessage returns 0 when delivered, and the manager passes the message on as
            // an event.
            Assert.Equal(0, Camera.SendExitMessage());
            Assert.True(h.Has("ExitMessage"));
        }
    }

    [Fact]
    public void ConversationWindowGoingFullScreenIsNoticed()
    {
        using (Harness h = new Harness())
        {
            Conversation call = h.StartCall();
            LyncClient.GetAutomation().GetConversationWindow(call).SetFullScreen(true);
            // The full-screen change is noticed later than other events, so the wait is given
            // 15000.
            Assert.True(h.WaitForEvent("FullScreen:True", 15000));
        }
    }
}
