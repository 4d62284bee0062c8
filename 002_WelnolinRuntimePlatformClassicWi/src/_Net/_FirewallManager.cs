/*
 * Reads the Windows Firewall state through its COM objects and logs how the running executable
 * appears in the firewall profiles and rules. All COM work runs on its own below-normal-priority
 * single-threaded synchronization context. The constructor posts Init, which creates the firewall
 * manager and logs the current profile type, the domain and standard profiles, and the rules of a
 * new policy object. Dispose sends a Dispose action that drops the manager on that thread and then
 * disposes the context. Supported and Enabled read m_Manager from the caller's thread and report
 * false until Init has set it.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using NetFwTypeLib;
using Welnolin.Net;
using Welnolin.Runtime.Platform.ClassicWindowsDesktop._Threading;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Net
{
    internal sealed class _FirewallManager : RuntimeObject, FirewallManager
    {
        /// <summary>
        /// Only the worker thread writes this field: Init assigns it and the Dispose action sets it
        /// back to null.
        /// </summary>
        private INetFwMgr m_Manager;
        private readonly SynchronizationContext m_SynchronizationContext;
        private readonly SendOrPostCallback m_Worker;

        /// <summary>
        /// Each read asks COM for the current profile's state, so the value follows live firewall
        /// changes.
        /// </summary>
        public bool Enabled => (m_Manager != null) && (m_Manager.LocalPolicy.CurrentProfile.FirewallEnabled);

        public bool Supported => (m_Manager != null);

        public _FirewallManager(RuntimeObjectArgs args) : base(args) {
            // The delegate is cached once, so each Post and Send reuses it instead of creating a
            // new one.
            m_Worker = Worker;

            // The context has to exist before the Post below, because Post dereferences it.
            m_SynchronizationContext = new _SingleThreadedSyncronizationContext(true, "FirewallHandler", ThreadPriority.BelowNormal);

            // Init runs asynchronously, so right after construction Supported and Enabled can
            // still return false.
            Post(AsyncAction.Init);
        }

        protected override void Dispose(Boolean disposing) {
            base.Dispose(disposing);

            // The action is sent rather than posted, so it has finished on the worker thread
            // before the next line disposes the context.
            Send(AsyncAction.Dispose);
            SafeDispose(m_SynchronizationContext);
        }

        /// <summary>
        /// An unregistered ProgID makes GetTypeFromProgID return null, and CreateInstance then
        /// throws. On the worker thread that exception is caught and logged by Worker(Object).
        /// </summary>
        private T CreateInstance<T>(string progId) where T : class
        => (T)Activator.CreateInstance(Type.GetTypeFromProgID(progId));

        private INetFwPolicy2 CreatePolicy()
        => CreateInstance<INetFwPolicy2>("HNetCfg.FwPolicy2");

        private INetFwRule CreateRule() {
            var item = CreateInstance<INetFwRule>("HNetCfg.FWRule");

            item.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
            item.Description = "Welnolin";
            item.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
            item.Enabled = true;
            item.InterfaceTypes = "All";
            item.Name = "Welnolin";
            item.Protocol = (int)ProtocolType.Udp;
            item.LocalAddresses = "192.168.254.21";
            item.LocalPorts = "45001";
            item.RemoteAddresses = "192.168.255.37";
            item.RemotePorts = "19999";

            return item;
        }

        /// <summary>
        /// Logs whether each profile type has the firewall enabled, then collects the rules whose
        /// ApplicationName matches the entry assembly path, ignoring case. The list is created only
        /// on the first match, so null means no rule names this executable.
        /// </summary>
        private void LogInfo(INetFwPolicy2 policy) {
            var log = p_Log["INetFwPolicy2"];

            var enabledDomain = policy.FirewallEnabled[NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_DOMAIN];
            var enabledPrivate = policy.FirewallEnabled[NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE];
            var enabledPublic = policy.FirewallEnabled[NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC];
            log.Info($"firewall enabled: NET_FW_PROFILE2_DOMAIN={enabledDomain} NET_FW_PROFILE2_PRIVATE={enabledPrivate} NET_FW_PROFILE2_PUBLIC={enabledPublic}");

            List<INetFwRule> rules = null;

            var location = Assembly.GetEntryAssembly().Location;

            foreach (INetFwRule rule in policy.Rules) {
                // String.Equals with a null argument returns false, so rules that name no
                // application never match.
                if (location.Equals(rule.ApplicationName, StringComparison.OrdinalIgnoreCase)) (rules ?? (rules = new List<INetFwRule>())).Add(rule);
            }

            if (rules == null) {
                log.Info("no rules found associated with this application");
                return;
            }

            log.Info($"found {rules.Count} rules associated with this application");
            for (int i = 0, j = rules.Count; i < j; i++) {
                var rule = rules[i];
                LogInfo(log, rule);
            }
        }

        /// <summary>
        /// Uses the older profile API and matches authorized applications by image path, ignoring
        /// case. The loop does not stop early, so if several entries match, the last one is logged.
        /// </summary>
        private void LogInfo(INetFwProfile profile) {
            var log = p_Log[profile.Type.ToString()];
            log.Info($"enabled: {profile.FirewallEnabled}");

            INetFwAuthorizedApplication match = null;

            var location = Assembly.GetEntryAssembly().Location;

            foreach (INetFwAuthorizedApplication item in profile.AuthorizedApplications) {
                if (location.Equals(item.ProcessImageFileName, StringComparison.OrdinalIgnoreCase))
                    match = item;
            }

            if (match == null) {
                log.Info("unable to locate this application in the profile");
                return;
            }

            log.Info("found this application in the profile:");
            LogInfo(log, match);
        }

        private void LogInfo(LogWriter log, INetFwAuthorizedApplication app) {
            log.Info($"Name={app.Name} Enabled={app.Enabled} IpVersion={app.IpVersion} RemoteAddresses={app.RemoteAddresses} Scope={app.Scope}");
        }

        private void LogInfo(LogWriter log, INetFwService service) {
            log.Info($"Name={service.Name} Enabled={service.Enabled} IpVersion={service.IpVersion} Scope={service.Scope} Customized={service.Customized} Type={service.Type}");
        }

        private void LogInfo(LogWriter log, INetFwRule rule) {
            log.Info($"Name={rule.Name} Enabled={rule.Enabled} serviceName={rule.serviceName} Action={rule.Action} Direction={rule.Direction} Protocol={(ProtocolType)rule.Protocol} Profiles={rule.Profiles} LocalAddresses={rule.LocalAddresses} LocalPorts={rule.LocalPorts} RemoteAddresses={rule.RemoteAddresses} RemotePorts={rule.RemotePorts} InterfaceTypes={rule.InterfaceTypes}");
        }

        private void Post(AsyncAction action) => m_SynchronizationContext.Post(m_Worker, new AsyncArgs(action));

        private void Send(AsyncAction action) => m_SynchronizationContext.Send(m_Worker, new AsyncArgs(action));

        /// <summary>
        /// Every exception is caught here and logged with the action, so a failing COM call never
        /// escapes onto the synchronization context's thread.
        /// </summary>
        private void Worker(Object state) {
            var data = (AsyncArgs)state;
            try {
                Worker(data);
            } catch (Exception exception) { p_Log.Error($"unhandled exception when processing action {data.Action}", exception); }
        }

        private void Worker(AsyncArgs args) {
            switch (args.Action) {
                case AsyncAction.Init:
                // The assignment and the null test share one condition; after a failure m_Manager
                // stays null and the profile logging is skipped.
                if ((m_Manager = CreateInstance<INetFwMgr>("HNetCfg.FwMgr")) == null) {
                    p_Log.Info("unable to create firewall manager COM object");
                    break;
                }

                p_Log.Info($"current profile type: {m_Manager.CurrentProfileType}");

                var policy = m_Manager.LocalPolicy;
                // The domain and standard profiles come through the older INetFwPolicy interface.
                // The newer INetFwPolicy2 on the next call supplies the per-profile enabled flags
                // and the rule list.
                LogInfo(policy.GetProfileByType(NET_FW_PROFILE_TYPE_.NET_FW_PROFILE_DOMAIN));
                LogInfo(policy.GetProfileByType(NET_FW_PROFILE_TYPE_.NET_FW_PROFILE_STANDARD));

                LogInfo(CreatePolicy());

                break;

                case AsyncAction.Dispose:
                // After this, Supported and Enabled return false.
                m_Manager = null;
                break;
            }
        }

        /// <summary>
        /// Wraps the action so it can travel as the callback's state object.
        /// </summary>
        private sealed class AsyncArgs
        {
            public readonly AsyncAction Action;
            public AsyncArgs(AsyncAction action) { Action = action; }
        }

        private enum AsyncAction { Add, Dispose, Init, Remove }
    }
}
