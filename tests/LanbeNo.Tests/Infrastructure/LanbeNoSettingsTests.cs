using System;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using Xunit;

namespace LanbeNo.Tests.Infrastructure
{
    /// <summary>
    /// The settings over the program's platform storage, in a section of their own per test.
    /// </summary>
    public class LanbeNoSettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes one instance per test, so each test gets a section of its own, and Dispose
        /// removes it.
        /// </summary>
        private readonly string _key = "Tests" + Guid.NewGuid().ToString("N");

        public void Dispose() => LanbeNoSettings.DeleteSetting(_key);

        [Fact]
        public void SaveReadBackAndDeleteRaiseSettingChanged()
        {
            ProgramPlatform.Start();
            SettingChangedEventArgs changed = null;
            // SettingChanged is static, so only changes under this test's section are kept.
            EventHandler<SettingChangedEventArgs> handler = (s, e) => { if (e.Key == _key) changed = e; };
            LanbeNoSettings.SettingChanged += handler;
            try
            {
                LanbeNoSettings.SaveSetting(_key, "Timeout", 42);
                Assert.Equal(42, LanbeNoSettings.GetSetting(_key, "Timeout", -1));
                // The value must land in the platform configuration's sub-section named by the
                // key, readable as an int.
                Assert.True(global::Welnolin.Platform.Current.Configuration.GetSubSection(_key).TryGetValue("Timeout", out int stored) && stored == 42);
                Assert.Equal(SettingStateChange.StoredValue, changed.State);
                Assert.Equal("Timeout", changed.Name);
                Assert.Equal(42, changed.GetValueAsT<int>());

                LanbeNoSettings.DeleteSetting(_key, "Timeout");
                // Once the value is deleted, the given default comes back.
                Assert.Equal(-1, LanbeNoSettings.GetSetting(_key, "Timeout", -1));
                Assert.Equal(SettingStateChange.RemovedValue, changed.State);
            }
            finally
            {
                // Unsubscribe so the static event does not keep this handler alive past the test.
                LanbeNoSettings.SettingChanged -= handler;
            }
        }

        [Fact]
        public void TextSavedByTheSettingsViewReadsAsItsType()
        {
            ProgramPlatform.Start();
            // Text saved by the settings view must read back as the type asked for, and a missing
            // name gives the default.
            LanbeNoSettings.SaveSetting(_key, "AutoLogon", "true");

            Assert.True(LanbeNoSettings.GetSetting<bool>(_key, "AutoLogon"));
            Assert.False(LanbeNoSettings.GetSetting(_key, "Missing", false));
        }

        [Fact]
        public void DeletingTheSectionRemovesAllItsValues()
        {
            ProgramPlatform.Start();
            LanbeNoSettings.SaveSetting(_key, "A", "1");
            LanbeNoSettings.SaveSetting(_key, "B", "2");

            // Deleting with no value name removes the whole section.
            LanbeNoSettings.DeleteSetting(_key);

            Assert.Null(LanbeNoSettings.GetSetting<string>(_key, "A"));
            Assert.Null(LanbeNoSettings.GetSetting<string>(_key, "B"));
        }

        [Fact]
        public void AutoAnswerTimeoutBelowOneReadsAsTheDefault()
        {
            ProgramPlatform.Start();
            var configuration = new ClientServiceConfiguration();

            // Values below one read as 5. Values from one up are kept.
            configuration.AutoAnswerCallTimeout = 0;
            Assert.Equal(5, configuration.AutoAnswerCallTimeout);

            configuration.AutoAnswerCallTimeout = 15;
            Assert.Equal(15, configuration.AutoAnswerCallTimeout);
        }
    }
}
