using System;
using System.Threading.Tasks;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Carries out a password or PIN change for the signed-in session; the services implement it
    /// over the server connection.
    /// </summary>
    public abstract class ChangePasswordPinObject : IDisposable
    {
        /// <summary>
        /// True when the server asks for a token with the change.
        /// </summary>
        public bool RequiresToken { get; protected set; }

        public abstract Task<ILanbeNoResult> ChangePassword(string oldPassword, string newPassword);

        public abstract Task<ILanbeNoResult> ChangePin(string oldPin, string newPin);

        public virtual void Dispose()
        {
        }
    }
}
