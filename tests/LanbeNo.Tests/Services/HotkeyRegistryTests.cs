using System.Collections.Generic;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Services;
using Xunit;

namespace LanbeNo.Tests.Services
{
    public class HotkeyRegistryTests
    {
        [Fact]
        public void HotkeysMustMeetTheirActionsRequirementsAndBeUnique()
        {
            ProgramPlatform.Start();
            var hotkeys = new HotkeyRegistry();

            // PickupCall must be global and use Control.
            Assert.False(hotkeys.AddHotkey(false, false, true, false, false, 'P', HotkeyAction.PickupCall, null));
            // Global but without Control, so it is rejected.
            Assert.False(hotkeys.AddHotkey(true, true, false, false, false, 'P', HotkeyAction.PickupCall, null));
            Assert.True(hotkeys.AddHotkey(true, false, true, false, false, 'P', HotkeyAction.PickupCall, null));
            // The same keys can not be bound twice.
            Assert.False(hotkeys.AddHotkey(true, false, true, false, false, 'P', HotkeyAction.AnswerCall, null));
            // The same key without the global flag is a different binding, so it is accepted.
            Assert.True(hotkeys.AddHotkey(false, false, true, false, false, 'P', HotkeyAction.AnswerCall, null));
            Assert.Equal(2, new List<IHotkey>(hotkeys.Hotkeys).Count);
        }

        [Fact]
        public void ActivatedActionsReachTheListenersWhileDetectionIsOn()
        {
            ProgramPlatform.Start();
            var hotkeys = new HotkeyRegistry();
            Assert.True(hotkeys.AddHotkey(false, false, true, false, false, '3', HotkeyAction.NavigateTo, "3"));
            var detected = new List<HotkeyDetectedEventArgs>();
            hotkeys.HotkeyDetected += (s, e) => detected.Add(e);

            Assert.True(hotkeys.ActivateHotkey(HotkeyAction.NavigateTo, "3"));
            // Deactivating an action with no registered hotkey still reaches listeners, as an Up
            // event with a null Hotkey.
            Assert.True(hotkeys.DeActivateHotkey(HotkeyAction.PreviewHotkeys));
            hotkeys.HotkeyDetectionEnabled = false;
            // With detection off, activation fails and raises no event, leaving two events in all.
            Assert.False(hotkeys.ActivateHotkey(HotkeyAction.NavigateTo, "3"));

            Assert.Equal(2, detected.Count);
            Assert.Equal(HotkeyState.Down, detected[0].State);
            Assert.Equal("3", detected[0].Data);
            Assert.Equal(HotkeyAction.NavigateTo, detected[0].Hotkey.Action);
            Assert.Equal(HotkeyState.Up, detected[1].State);
            Assert.Null(detected[1].Hotkey);
        }
    }
}
