/*
 * One hot key with its id, label, scope and key combination; it can be registered, unregistered,
 * retargeted with Update and fired with Trigger.
 */
using System;

namespace Welnolin.Runtime.Platform
{
    public interface HotKey
    {
        int Id { get; }
        bool IsRegistered { get; }
        KeyChar KeyChar { get; }
        string Label { get; }
        KeyModifier Modifiers { get; }
        HotKeyScope Scope { get; }

        /// <summary>
        /// UserToken is settable here, and Trigger also takes an optional token.
        /// </summary>
        HotKeyUserToken UserToken { get; set; }

        event EventHandler<HotKeyEventArgs> Triggered;

        bool Register();
        bool Trigger(HotKeyUserToken state = null);
        bool Unregister();
        void Update(KeyModifier modifiers, KeyChar keyChar);
    }
}
