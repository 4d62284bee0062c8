using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Exceptions;
using LanbeNo.Ui.Infrastructure.Helpers;
using LanbeNo.Ui.Services;
using ModuleMainWindow.Hotkeys;
using ModuleMainWindow.Settings;
using Prism.Events;
using Unity;
using Welnolin.Runtime.Platform;
using Xunit;

namespace LanbeNo.Tests.Module
{
    /// <summary>
    /// The settings' whisper import, the audio device choice and the hotkey edit, on the program's
    /// platform and the client as ServicesModule builds it. The values they store are removed
    /// again.
    /// </summary>
    public class SettingsJobTests : IDisposable
    {
        /// <summary>
        /// Kept in fields so Dispose frees them even when an assertion fails.
        /// </summary>
        private IClientService m_Client;
        private HotkeyRegistry m_Registry;

        public SettingsJobTests()
        {
            ProgramPlatform.Start();
            // Clear saved hotkeys so none start registered from an earlier run.
            LanbeNoSettings.DeleteSetting("Hotkeys");
        }

        public void Dispose()
        {
            m_Client?.Dispose();
            m_Registry?.Dispose();
            // These are the program's shared Audio values and whisper file, not a per-test
            // section, so each is removed by name.
            File.Delete(Path.Combine(AppInfo.GetWhisperMediaDirectory().FullName, "whisper_01.wav"));
            LanbeNoSettings.DeleteSetting("Audio", "WhisperFilename01");
            LanbeNoSettings.DeleteSetting("Audio", nameof(SettingsTypeId.PlaybackAudioDevice));
            LanbeNoSettings.DeleteSetting("Audio", nameof(SettingsTypeId.RingerAudioDevice));
            LanbeNoSettings.DeleteSetting("Hotkeys");
        }

        /// <summary>
        /// Disposes the previous client first. A new container gives a client that loads the saved
        /// settings afresh, as after a restart.
        /// </summary>
        private IClientService StartClient()
        {
            m_Client?.Dispose();
            var container = new UnityContainer();
            new ServicesModule(container, new EventAggregator()).Initialize();
            return m_Client = container.Resolve<IClientService>();
        }

        [Fact]
        public void AWavFileIsImportedAsTheWhisperAndOtherFilesAreRefused()
        {
            var wav = Path.Combine(ProgramPlatform.Folder, "greeting.wav");
            using (var writer = new BinaryWriter(File.Create(wav)))
            {
                // 0.5 s of silence, 8 kHz 16 bit mono.
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size is the file length minus 8: 36 header bytes after it plus 8000
                // data bytes.
                writer.Write(36 + 8000);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(8000);
                // Byte rate is 8000 samples/s × 2 bytes = 16000. The block align after it is 2.
                writer.Write(16000);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                // 8000 data bytes are 4000 samples, which is 0.5 s at 8 kHz.
                writer.Write(8000);
                writer.Write(new byte[8000]);
            }
            var row = new SettingsItemWhisperViewModel(StartClient());

            // The test assembly is not a WAV file and must be refused.
            Assert.Throws<UnsupportedMediaException>(() => row.ImportFile(new FileInfo(typeof(SettingsJobTests).Assembly.Location)));
            row.ImportFile(new FileInfo(wav));

            Assert.Equal("whisper_01.wav", row.ImportedFile);
            Assert.Equal("whisper_01.wav", LanbeNoSettings.GetSetting<string>("Audio", "WhisperFilename01"));
            // 44 header bytes plus 8000 data bytes give 8044, the source file's length.
            Assert.Equal(8044, new FileInfo(Path.Combine(AppInfo.GetWhisperMediaDirectory().FullName, "whisper_01.wav")).Length);
        }

        [Fact]
        public void ThePlaybackDeviceChosenIsKeptAcrossARestart()
        {
            var client = StartClient();
            var row = SettingsItemGeneratorAudio.GenerateAudioDevice(client, SettingsTypeId.PlaybackAudioDevice, "Playback", MediaDeviceKind.AudioPlayback, false);
            // WaveOut:0 must not already be chosen, or the check after selecting it would prove
            // nothing.
            Assert.NotEqual("WaveOut:0", client.MediaDeviceManager.GetSelectedDeviceForKind(MediaDeviceKind.AudioPlayback).DeviceId);

            row.SelectedItem = row.Items.Single(i => i.Key == "WaveOut:0");
            Assert.Equal("WaveOut:0", client.MediaDeviceManager.GetSelectedDeviceForKind(MediaDeviceKind.AudioPlayback).DeviceId);

            // The new client must read the stored choice, and a new row must show it selected.
            client = StartClient();
            Assert.Equal("WaveOut:0", client.MediaDeviceManager.GetSelectedDeviceForKind(MediaDeviceKind.AudioPlayback).DeviceId);
            Assert.Equal("WaveOut:0", SettingsItemGeneratorAudio.GenerateAudioDevice(client, SettingsTypeId.PlaybackAudioDevice, "Playback", MediaDeviceKind.AudioPlayback, false).SelectedItem.Key);
        }

        [Fact]
        public void TheRingerRowListsThePlaybackDevicesItPlaysOn()
        {
            var client = StartClient();
            // The ringer row lists playback devices, so WaveOut:0 is among its items.
            var row = SettingsItemGeneratorAudio.GenerateAudioDevice(client, SettingsTypeId.RingerAudioDevice, "Ringer", MediaDeviceKind.AudioRinger, false);

            row.SelectedItem = row.Items.Single(i => i.Key == "WaveOut:0");
            Assert.Equal("WaveOut:0", client.MediaDeviceManager.GetSelectedDeviceForKind(MediaDeviceKind.AudioRinger).DeviceId);
        }

        /// <summary>
        /// A registry whose window hands its key presses to the platform's hot key manager.
        /// </summary>
        private sealed class WindowHotkeyRegistry : HotkeyRegistry
        {
            protected override bool HasWindow => true;
        }

        [Fact]
        public void AHotkeySetAndEditedFiresOnItsNewKeysOnlyAndAfterARestart()
        {
            var manager = global::Welnolin.Platform.Current.OperatingSystem.HotKeyManager;
            var registry = m_Registry = new WindowHotkeyRegistry();
            var detected = new List<HotkeyAction>();
            registry.HotkeyDetected += (s, e) => detected.Add(e.Action);
            var viewModel = new HotkeyConfigurationViewModel(() => registry.Hotkeys, registry.Validator, registry.SaveHotkeys, registry.AddHotkey);
            // There is one item per action.
            Assert.Equal(Enum.GetValues(typeof(HotkeyAction)).Length, viewModel.Items.Count);

            var mute = viewModel.Items.Single(i => i.Title == nameof(HotkeyAction.MuteCall));
            mute.CtrlKey = true;
            mute.VirtualKey = 'M';
            mute.Scope = AccessibilityScope.Local;
            Assert.True(viewModel.Save());
            // Ctrl+M fires the local mute hotkey once.
            Assert.Equal(1, manager.Trigger(null, KeyModifier.Control, (KeyChar)'M'));

            viewModel.Items.Single(i => i.Action == HotkeyAction.MuteCall).VirtualKey = 'K';
            Assert.True(viewModel.Save());
            // After the edit, the old key fires nothing and only the new one fires.
            Assert.Equal(0, manager.Trigger(null, KeyModifier.Control, (KeyChar)'M'));
            Assert.Equal(1, manager.Trigger(null, KeyModifier.Control, (KeyChar)'K'));
            Assert.Equal(new[] { HotkeyAction.MuteCall, HotkeyAction.MuteCall }, detected.ToArray());
            // Disposed before the new registry, so the restart sees only what was saved.
            registry.Dispose();

            m_Registry = new WindowHotkeyRegistry();
            // A new registry reloads the saved hotkeys and fires on the new key again.
            Assert.Equal(1, manager.Trigger(null, KeyModifier.Control, (KeyChar)'K'));
        }
    }
}
