namespace LanbeNo.Ui.Infrastructure.Events
{
    using System;

    /// <summary>
    /// A setting written by the settings view: its section, name and stored text.
    /// </summary>
    public class SettingStoredEventArgs : EventArgs
    {
        public SettingStoredEventArgs(string keyName, string valueName, string value)
        {
            KeyName = keyName;
            ValueName = valueName;
            Value = value;
        }

        public string KeyName { get; }

        public string ValueName { get; }

        public string Value { get; }
    }
}
