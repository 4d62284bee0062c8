using System;
using System.Collections.Generic;

using Prism.Events;

using Welnolin;

using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui
{
    /// <summary>
    /// The program as the platform sees it: one instance per session and name. The first start's
    /// command line, and a later start's (SingleInstanceBroker), bring the main window forward and
    /// ask for a call to every tel: or callto: address on that line; while logged off the calls
    /// wait for the log-on. Until the shell sets the event aggregator, received arguments are
    /// dropped.
    /// </summary>
    public class SingleInstanceApplication : PlatformApplication
    {
        private readonly List<string> _pendingCalls = new List<string>();
        private IEventAggregator _eventAggregator;
        private bool _loggedOn;

        public IEventAggregator EventAggregator
        {
            get => _eventAggregator;
            set
            {
                _eventAggregator = value;
                value?.GetEvent<LoggedOnEvent>().Subscribe(OnLogonStateChanged, ThreadOption.PublisherThread, true);
            }
        }

        public override void ArgumentsReceived(string[] args)
        {
            var eventAggregator = EventAggregator;
            if (eventAggregator == null || args == null)
            {
                return;
            }

            eventAggregator.GetEvent<ActivateApplicationEvent>().Publish(new ActivateApplicationEventArgs());

            foreach (var arg in args)
            {
                var destination = GetCallDestination(arg);
                if (!string.IsNullOrWhiteSpace(destination))
                {
                    lock (_pendingCalls)
                    {
                        if (!_loggedOn)
                        {
                            _pendingCalls.Add(destination);
                            continue;
                        }
                    }
                    eventAggregator.GetEvent<MakeCallEvent>().Publish(new MakeCallEventArgs("", destination));
                }
            }
        }

        /// <summary>
        /// At log-on the call service is there: the calls that waited are asked for.
        /// </summary>
        private void OnLogonStateChanged(LogonStateEventArgs e)
        {
            string[] calls;
            lock (_pendingCalls)
            {
                _loggedOn = e.NewState == LogonState.LoggedOn;
                if (!_loggedOn)
                {
                    return;
                }
                calls = _pendingCalls.ToArray();
                _pendingCalls.Clear();
            }

            foreach (var destination in calls)
            {
                _eventAggregator.GetEvent<MakeCallEvent>().Publish(new MakeCallEventArgs("", destination));
            }
        }

        /// <summary>
        /// The number of a "tel:123" or "callto://123" argument, unescaped; null for any other
        /// argument.
        /// </summary>
        private static string GetCallDestination(string arg)
        {
            foreach (var scheme in new[] { "tel:", "callto:" })
            {
                if (arg != null && arg.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
                {
                    return Uri.UnescapeDataString(arg.Substring(scheme.Length).TrimStart('/'));
                }
            }

            return null;
        }
    }
}
