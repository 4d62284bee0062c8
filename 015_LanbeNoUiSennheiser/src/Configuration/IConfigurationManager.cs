/*
 * Disposable contract that exposes a read-only list of port numbers and a ConfigurationChanged
 * notification.
 */
using System;
using System.Collections.Generic;

namespace LanbeNo.Ui.Sennheiser.Configuration
{
    internal interface IConfigurationManager : IDisposable
    {
        event EventHandler ConfigurationChanged;
        IReadOnlyList<int> Ports { get; }
    }
}
