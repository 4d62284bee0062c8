namespace LanbeNo.Ui.Infrastructure.Events
{
    using System;

    /// <summary>
    /// Opens the forgotten-password view; ServerList, when given, replaces the stored one.
    /// </summary>
    public class ForgotPasswordEventArgs : EventArgs
    {
        public string ServerList { get; set; }
    }
}
