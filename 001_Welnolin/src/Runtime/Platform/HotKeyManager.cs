/*
 * Creates, finds, removes and fires hot keys, registers or unregisters them all at once, and
 * reports which scopes, keys and modifiers it supports.
 */
using System;
using System.Collections.Generic;

namespace Welnolin.Runtime.Platform
{
    [TODO]
    public interface HotKeyManager
    {
        IReadOnlyList<HotKey> HotKeys { get; }

        event EventHandler ScopeAvailabilityChanged;

        HotKey CreateHotKey(string label, HotKeyScope scope);

        HotKey GetHotKey(string label);

        int RegisterAll();

        bool Remove(int id);

        bool Supports(HotKeyScope scope);
        bool Supports(KeyChar kc);
        bool Supports(KeyModifier modifiers);

        bool Trigger(int id);

        /// <summary>
        /// Trigger by id returns a bool, but this overload returns an int.
        /// </summary>
        int Trigger(string label, KeyModifier modifiers, KeyChar keyChar, HotKeyUserToken state = null);

        int UnregisterAll();
    }
}
