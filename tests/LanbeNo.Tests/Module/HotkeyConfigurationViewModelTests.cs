using System.Linq;
using System.Windows.Input;
using LanbeNo.Ui.Infrastructure;
using ModuleMainWindow.Hotkeys;
using Xunit;

namespace LanbeNo.Tests.Module
{
    public class HotkeyConfigurationViewModelTests
    {
        /// <summary>
        /// Equality is by reference, so each item can be matched back to the very hotkey it edits.
        /// </summary>
        private sealed class Hotkey : IHotkey
        {
            public ushort Atom => 0;
            public HotkeyAction Action { get; set; }
            public string ActionParameters => null;
            public string DisplayName { get; set; }
            public bool AltKey { get; set; }
            public bool CtrlKey { get; set; }
            public bool ShiftKey { get; set; }
            public bool WinKey { get; set; }
            public char Key { get; set; }
            public uint VirtualKey { get; set; }
            public bool IsGlobal { get; set; }
            public bool IsRegistered { get; set; }
            public bool Equals(IHotkey other) => ReferenceEquals(this, other);
        }

        /// <summary>
        /// Only AnswerCall requires Control. Every other action requires no modifier.
        /// </summary>
        private sealed class Validator : IHotkeyActionValidator
        {
            public HotkeyActionRequirement GetRequirements(HotkeyAction action) => new HotkeyActionRequirement
            {
                RequiredModifiers = action == HotkeyAction.AnswerCall ? ModifierKeys.Control : ModifierKeys.None
            };
        }

        [Fact]
        public void ConflictsAndMissingModifiersAreRefusedAndNothingIsSaved()
        {
            var answer = new Hotkey { Action = HotkeyAction.AnswerCall, CtrlKey = true, VirtualKey = 0x41, IsGlobal = true };
            var hangup = new Hotkey { Action = HotkeyAction.HangupCall, AltKey = true, VirtualKey = 0x42, IsGlobal = true };
            var saved = 0;
            // saved counts calls to the save callback. No add callback is given.
            var viewModel = new HotkeyConfigurationViewModel(() => new[] { answer, hangup }, new Validator(), () => saved++, null);
            var answerItem = viewModel.Items.Single(i => i.Hotkey == answer);
            var hangupItem = viewModel.Items.Single(i => i.Hotkey == hangup);

            // Same key and modifiers as the answer hotkey.
            hangupItem.AltKey = false;
            hangupItem.CtrlKey = true;
            hangupItem.VirtualKey = 0x41;
            // A refused save marks the offending item and opens an error view. Its OK command
            // closes that view again.
            Assert.False(viewModel.Save());
            Assert.Equal(HotkeyConfigurationErrorCode.KeyCombinationAlreadyUsed, hangupItem.Error);
            Assert.NotNull(viewModel.ErrorViewModel);
            viewModel.ErrorViewModel.OkCommand.Execute();
            Assert.Null(viewModel.ErrorViewModel);

            // A global hotkey with Shift only, and an answer hotkey without the Control its action asks for.
            hangupItem.CtrlKey = false;
            hangupItem.ShiftKey = true;
            // Validate reports the error without saving. Shift alone is not enough for a global
            // hotkey.
            Assert.Equal(HotkeyConfigurationErrorCode.NotEnoughModifiersForScope, viewModel.Validate());
            // Local scope accepts Shift alone, so the remaining error is the answer item's missing
            // Control.
            hangupItem.Scope = AccessibilityScope.Local;
            answerItem.CtrlKey = false;
            answerItem.AltKey = true;
            Assert.False(viewModel.Save());
            Assert.Equal(HotkeyConfigurationErrorCode.NotEnoughModifiersForScope, answerItem.Error);
            // After refused saves the callback never ran, and the hangup hotkey still has its own
            // key.
            Assert.Equal(0, saved);
            Assert.Equal(0x42u, hangup.VirtualKey);

            answerItem.CtrlKey = true;
            Assert.True(viewModel.Save());
            Assert.Equal(1, saved);
            // A successful save copies modifiers, key and scope to the hotkey and clears every
            // item's error.
            Assert.True(hangup.ShiftKey && !hangup.IsGlobal && hangup.VirtualKey == 0x41);
            Assert.All(viewModel.Items, i => Assert.Equal(HotkeyConfigurationErrorCode.None, i.Error));
        }
    }
}
