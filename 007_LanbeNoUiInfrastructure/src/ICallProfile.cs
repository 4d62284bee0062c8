/*
 * A selectable caller profile given by identifier, display name, call URI and address.
 */
using System;

namespace LanbeNo.Ui.Infrastructure
{
    public interface ICallProfile
    {
        string ObjectId { get; }
        string DisplayName { get; }
        Uri CallUri { get; }
        string Address { get; }
    }
}
