/*
 * Checks the single rules the jobs rest on: the message serializer's round trip and its null
 * results, device flags by product id, zoom step arithmetic, which product ids and names count as
 * supported, the order of checks before a command is sent, bad or foreign context data, and toggle
 * and window edge cases. Most tests use the same Harness as the job tests, and a few build the
 * messages or devices directly.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using ucplugin.devicemanager;
using ucplugin.lync;
using ucplugin.util;
using Xunit;

/// <summary>
/// The rules, branches and error paths that the jobs rest on.
/// </summary>
public class RuleTests
{
    [Fact]
    public void ContextDataMessageSurvivesTheSerializerAndOtherTextGivesNull()
    {
        // Arguments are name, sender, recipient, message, type and move type, in the order the
        // round trip checks them.
        ContextDataMessage message = new ContextDataMessage("Me", "sip:me@example.com", "sip:far@example.com", -1, ContextDataType.TiltDown, MoveType.Stop);
        message.IsAllowFEC = false;
        ContextDataMessage back = (ContextDataMessage)Serializer.Deserialize(Serializer.Serialize(message));
        Assert.Equal(message.Id, back.Id);
        Assert.Equal("Me sip:me@example.com sip:far@example.com -1", string.Join(" ", back.Name, back.Sender, back.Recipient, back.Message));
        Assert.Equal("TiltDown/Stop", Harness.Describe(new[] { back }));
        Assert.False(back.IsAllowFEC);
        // Support for far-end control was never set, yet it comes back true.
        Assert.True(back.IsSupportFEC);

        // Serialize gives null for anything but a message, and Deserialize gives null for another
        // root, text that is not XML, null, and a document with a DTD.
        Assert.Null(Serializer.Serialize("not a message"));
        Assert.Null(Serializer.Deserialize("<Other />"));
        Assert.Null(Serializer.Deserialize("not xml"));
        Assert.Null(Serializer.Deserialize(null));
        Assert.Null(Serializer.Deserialize("<!DOCTYPE ContextDataMessage [<!ENTITY e \"x\">]><ContextDataMessage><Name>&e;</Name></ContextDataMessage>"));
    }

    [Fact]
    public void DeviceFlagsFollowTheProductId()
    {
        // The Colossus id has both flags, the Orbit id only far-end control, and an id one below
        // it has neither.
        Device colossus = new Device(1, Device.ColossusPID, "Colossus");
        Assert.True(colossus.SupportRemoteToggle && colossus.SupportFEC);
        Device orbit = new Device(2, Device.OrbitAliPID2, "Orbit");
        Assert.False(orbit.SupportRemoteToggle);
        Assert.True(orbit.SupportFEC && orbit.IsOrbitAli());
        Device older = new Device(3, Device.OrbitAliPID2 - 1, "Older");
        Assert.False(older.SupportRemoteToggle || older.SupportFEC);
    }

    [Fact]
    public void SingleStepZoomStepsAndStaysInRange()
    {
        using (Harness h = new Harness("5,2120,Jalrofen Colossus Camera,100,160,10,100;6,2131,Astra Cam,0,50,20,0"))
        {
            // A range that starts at 100 steps by 25, snapped down to a multiple of the step.
            Assert.Equal(new[] { 125, 150, 160, 160 }, Steps(h, 5, CameraPTZType.ZoomIn, 4));
            // Down from 160, one step of 25 gives 135, snapped down to 125, then 100, below which
            // it does not go.
            Assert.Equal(new[] { 125, 100, 100 }, Steps(h, 5, CameraPTZType.ZoomOut, 3));

            h.Client.DeviceManager.SetActiveVideoDevice("Astra Cam");
            // From 0 with a top of 50, steps go 20 and 40 and stop at 50.
            Assert.Equal(new[] { 20, 40, 50 }, Steps(h, 6, CameraPTZType.ZoomIn, 3));
        }
    }

    /// <summary>
    /// Sends single-step requests and records camera zoom after each.
    /// </summary>
    private static int[] Steps(Harness h, int camera, CameraPTZType type, int count)
    {
        List<int> zooms = new List<int>();
        for (int i = 0; i < count; i++)
        {
            h.Manager.HandlePTZRequest(type);
            zooms.Add(Camera.Zoom(camera));
        }
        return zooms.ToArray();
    }

    [Fact]
    public void SupportedProductIdsAndTheDefaultCameraByKeywordOrName()
    {
        using (Harness h = new Harness("4,2200,Cam Four;1,2102,Cam One;2,2103,Cam Two;3,2131,USB Video Device", "Cam One"))
        {
            // 2102 is below the configured 2103, so it was never enumerated. 2200 has no keyword.
            Assert.False(h.Manager.CanEnablePTZ());

            // Product id 2103 is enumerated but has no remote toggle.
            h.Client.DeviceManager.SetActiveVideoDevice("Cam Two");
            Assert.True(h.Manager.CanEnablePTZ());
            Assert.False(h.Manager.IsDeviceSupportRemoteToggle());

            h.Client.DeviceManager.SetActiveVideoDevice("Astra Room Camera");
            // A client camera with this name reports remote toggle support although no plugged
            // camera has the name.
            Assert.True(h.Manager.IsDeviceSupportRemoteToggle());

            h.Client.DeviceManager.SetActiveVideoDevice("Cam One");
            // The default camera's 2102 was never enumerated, so it is not supported.
            Assert.False(h.Manager.IsSupportedCamera());

            h.Client.DeviceManager.SetActiveVideoDevice("Cam Four");
            // 2200 was enumerated, so it is supported even without a keyword.
            Assert.True(h.Manager.IsSupportedCamera());
        }
    }

    [Fact]
    public void SendChecksComeInOrder()
    {
        using (Harness h = new Harness())
        {
            // Starts the video call without the far end's answer.
            Conversation call = h.StartVideoCall(Harness.FarEndContact);
            h.SwitchToRemote();

            // The far end has not answered: it is told so, the initial data goes again and the
            // command follows without its move type.
            h.Manager.HandlePTZRequest(CameraPTZType.PanRight, MoveType.Start);
            Assert.True(h.HasStatusStartingWith("Remote user cannot respond"));
            // The second initial context is the one sent again before the command.
            Assert.Equal(2, call.GetSentInitialContexts().Length);
            Assert.Equal("PanRight/Unknown", Harness.Describe(new[] { Harness.LastSent(call) }));

            // A far end that disallows gets nothing.
            Harness.FarEnd(call, ContextDataType.AllowFEC, false);
            int sent = Harness.Sent(call).Count;
            h.Manager.HandlePTZRequest(CameraPTZType.PanRight, MoveType.Start);
            // Nothing at all is sent once the far end disallows.
            Assert.Equal(sent, Harness.Sent(call).Count);

            // Demo mode: a client camera without far-end support sends before those checks.
            h.Client.DeviceManager.SetActiveVideoDevice("Generic USB Camera");
            h.Clear();
            // The generic camera sends even though the far end disallows, and no far-end status is
            // set.
            h.Manager.HandlePTZRequest(CameraPTZType.TiltDown, MoveType.Start);
            Assert.Equal("TiltDown/Start", Harness.Describe(new[] { Harness.LastSent(call) }));
            Assert.False(h.HasStatusStartingWith("Remote user"));
        }
    }

    [Fact]
    public void FarEndContextSessionMistakesAndRequests()
    {
        using (Harness h = new Harness())
        {
            Conversation call = h.StartVideoCall(Harness.FarEndContact);
            int sent = Harness.Sent(call).Count;
            // Data from another application id and a message that is not a context message are
            // ignored, so nothing is sent back.
            call.ReceiveContextData("{00000000-0000-0000-0000-000000000000}", "another plug-in's data");
            call.ReceiveContextData(Harness.AppId, "<Other />");
            Assert.Equal(sent, Harness.Sent(call).Count);

            // Empty data from this application asks the far end to send its initial context again.
            call.ReceiveContextData(Harness.AppId, "");
            Assert.Equal(ContextDataType.ResendInitialContext, Harness.LastSent(call).Type);

            // The far end's resend request gets a second initial context followed by a handshake.
            Harness.FarEnd(call, ContextDataType.ResendInitialContext, "HI");
            Assert.Equal(2, call.GetSentInitialContexts().Length);
            Assert.Equal(ContextDataType.Handshake, Harness.LastSent(call).Type);

            // Receiving the initial context marks it as received and again ends with a handshake.
            call.ReceiveInitialContext(Harness.AppId);
            Assert.True(h.Manager.GetActiveConversationInfo().HasReceivedInitialRemoteData);
            Assert.Equal(ContextDataType.Handshake, Harness.LastSent(call).Type);
        }
    }

    [Fact]
    public void FarEndLeavingInRemoteModeEndsTheCallAndDisablesTheToggle()
    {
        using (Harness h = new Harness())
        {
            Conversation call = h.StartCall();
            h.SwitchToRemote();
            // Goodbye in remote mode ends the call and disables the toggle.
            Harness.FarEnd(call, ContextDataType.GoodBye, true);
            Assert.True(h.Has("CallEnded"));
            Assert.True(h.WaitForEvent("UpdateToggleEvent:False"));
            Assert.False(h.Manager.CanEnableRemoteToggle());

            // The delayed toggle update comes after the call is gone.
            Harness.FarEnd(call, ContextDataType.SupportsFEC, true);
            h.Clear();
            // Removing the call after the far end's support message still delivers the toggle
            // update, as false.
            h.Client.ConversationManager.RemoveConversation(call);
            Assert.True(h.WaitForEvent("UpdateToggleEvent:False"));
        }
    }

    [Fact]
    public void VideoStoppingHidesTheWindow()
    {
        using (Harness h = new Harness())
        {
            Conversation call = h.StartCall();
            h.Clear();
            // The video channel dropping to None hides the window and leaves the manager outside a
            // video conversation.
            Harness.Video(call).SetState(ChannelState.None);
            Assert.True(h.Has("ShowWindowChanged:False"));
            Assert.False(h.Manager.CanShowUI());
            Assert.False(h.Manager.IsInVideoConversation());
        }
    }

    [Fact]
    public void WithoutAToggleCameraTheSwitchIsMadeAtOnce()
    {
        using (Harness h = new Harness("9,2000,Generic USB Camera", "Generic USB Camera"))
        {
            // The generic camera has no toggle, so the switch to remote is made at once.
            h.Manager.SetFarEndControlStatus(false);
            Assert.True(h.WaitForEvent("RemoteToggleChanged:False"));
            // Remote PTZ needs no local camera.
            Assert.True(h.Has("DeviceStateChanged:True"));

            h.Manager.SetFarEndControlStatus(true);
            // Back in local mode the generic camera offers no local PTZ, so the device state goes
            // false.
            Assert.True(h.WaitForEvent("RemoteToggleChanged:True"));
            Assert.True(h.Has("DeviceStateChanged:False"));
        }
    }

    [Fact]
    public void ToggleCameraGoingRemoteOutsideACallIsSentBackToLocal()
    {
        using (Harness h = new Harness())
        {
            // Outside a call the toggle camera's switch to remote is undone, and only the local
            // event is raised.
            h.Manager.SetFarEndControlStatus(false);
            Assert.True(h.WaitForEvent("RemoteToggleChanged:True"));
            Assert.False(h.Has("RemoteToggleChanged:False"));
        }
    }

    [Fact]
    public void CameraButtonsAreIgnoredLocallyAndANewDirectionStopsTheOldOne()
    {
        using (Harness h = new Harness())
        {
            Conversation call = h.StartCall();
            int before = Harness.Sent(call).Count;
            // In local mode the camera's far-end button sends nothing.
            Camera.PressFarEndButton(5, (int)HID_FAREND.HID_FAREND_PANLEFT);
            Assert.Equal(before, Harness.Sent(call).Count);

            h.SwitchToRemote();
            Camera.PressFarEndButton(5, (int)HID_FAREND.HID_FAREND_PANLEFT);
            // A new direction first stops the running one, and the second STOP, with nothing
            // moving, sends nothing.
            Camera.PressFarEndButton(5, (int)HID_FAREND.HID_FAREND_ZOOMIN);
            Camera.PressFarEndButton(5, (int)HID_FAREND.HID_FAREND_STOP);
            Camera.PressFarEndButton(5, (int)HID_FAREND.HID_FAREND_STOP);
            Assert.Equal("PanLeft/Start PanLeft/Stop ZoomIn/Start ZoomIn/Stop", Harness.Describe(Harness.Sent(call).Skip(before)));
        }
    }
}
