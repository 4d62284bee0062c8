namespace LanbeNo.Ui.Infrastructure.Events
{
    using System;

    /// <summary>
    /// Opens the change view: a PIN or a password, whether the change is required, and the object
    /// that carries the change out.
    /// </summary>
    public class ChangePasswordEventArgs : EventArgs
    {
        public bool ChangePIN { get; set; }

        public bool ChangeIsMandatory { get; set; }

        public ChangePasswordPinObject ChangePasswordPinObject { get; set; }
    }
}
