using System;

using Prism.Events;

using Welnolin;

using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui
{
    /// <summary>
    /// The program as the platform sees it: one instance per session and name. A later start hands
    /// its command line to this one (SingleInstanceBroker), which brings the main window forward and
    /// asks for a call to every tel: or callto: address on that line. Until the shell sets the
    /// event aggregator, received arguments are dropped.
    /// </summary>
    public class SingleInstanceApplication : PlatformApplication
    {
        public IEventAggregator EventAggregator { get; set; }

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
                    eventAggregator.GetEvent<MakeCallEvent>().Publish(new MakeCallEventArgs("", destination));
                }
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
