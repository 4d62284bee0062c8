/*
 * Models the server-side session as an object that raises property-change notifications. A
 * session-start response fills in which data objects, modules and objects are enabled, and
 * switches the session's own sub-modules (here only the monitor module) on or off by name. Have
 * answers capability questions from the enabled module tokens and, for phone control, from the
 * user's extension and the matching call monitor's access rights. StopAsync sends a stop request
 * over the context's connection and returns only the result flag. WPSessionModuleBase links each
 * sub-module back to its owning session.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Welnolin.Log;
using Welnolin.Runtime.Platform;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Monitoring;

namespace Welnolin.LanbeNo.Sessions
{
	public sealed class WPSessionStartOptions
	{
		public String ExistingSessionId;
		public String ExplicitMode;
		public String Language;
	}

	public sealed class WPSession : WPObject<WPSessionPermission>
	{
		internal const String NAME = "WPSession";

		/// <summary>
		/// Sub-modules keyed by ModuleName. RegisterModules uses Add, so two modules with the same
		/// name throw.
		/// </summary>
		private readonly IDictionary<String, WPSessionModuleBase> m_Modules = new Dictionary<String, WPSessionModuleBase>();
		private WPTokenCollection m_EnabledDataObjects;
		private WPTokenCollection m_EnabledModules;
		private WPTokenCollection m_EnabledObjects;
		private UserDataObject m_IdentityDataObject;
		private String m_language;
		private readonly MModule m_MonitorModule;
		private String m_sessionModeName;
		private WPSessionState m_state;
		private String m_stateLocalizedString;

		public WPTokenCollection EnabledDataObjects
		{
			// An unset collection reads as the empty collection, so callers need no null check.
			get { return m_EnabledDataObjects ?? WPTokenCollection.Empty; }
			internal set
			{
				SetPropertyDirect(ref m_EnabledDataObjects, value);
			}
		}

		public WPTokenCollection EnabledModules
		{
			get { return m_EnabledModules ?? WPTokenCollection.Empty; }
			internal set
			{
				SetPropertyDirect(ref m_EnabledModules, value);
			}
		}

		public WPTokenCollection EnabledObjects
		{
			get { return m_EnabledObjects ?? WPTokenCollection.Empty; }
			internal set
			{
				SetPropertyDirect(ref m_EnabledObjects, value);
			}
		}

		public UserDataObject IdentityDataObject
		{
			get { return m_IdentityDataObject; }
			internal set
			{
				SetPropertyDirect(ref m_IdentityDataObject, value);
			}
		}

		public String Language
		{
			get { return m_language; }
			set { SetPropertyEquatable(ref m_language, value); }
		}

		public MModule Monitoring
		{
			get { return m_MonitorModule; }
		}

		public override String ObjectType
		{
			get { return NAME; }
		}

		public String SessionModeName
		{
			get { return m_sessionModeName; }
			internal set { SetPropertyEquatable(ref m_sessionModeName, value); }
		}

		public WPSessionState State
		{
			get { return m_state; }
			internal set { SetPropertyComparableStruct(ref m_state, value); }
		}

		public String StateLocalizedString
		{
			get { return m_stateLocalizedString; }
			internal set { SetPropertyEquatable(ref m_stateLocalizedString, value); }
		}

		internal WPSession(LogWriter log, WPContext cx) : base(log, cx)
		{
			// The assignment inside the argument stores the monitor module in its field and
			// registers it in the same step.
			RegisterModules(
			m_MonitorModule = new MModule(log["Monitor"], cx, this)
			);
		}

		public Boolean Have(WPCapability capability)
		{
			if (p_Log.IsVerboseEnabled)
			{
				p_Log.Verbose($"Have({capability})");
			}

			switch (capability)
			{
				case WPCapability.PhoneControl:
				{
					// A softphone module token is enough for phone control, without checking any
					// extension.
					if (EnabledModules.Contains("softphone"))
					{
						return true;
					}

					var identityDataObject = m_IdentityDataObject;

					// Without a user identity that carries an extension there is no call monitor
					// to look up, so phone control is denied.
					if (identityDataObject == null || !identityDataObject.HaveExtension)
					{
						return false;
					}

					var extension = identityDataObject.Extension;
					var objects = Context.Objects;
					// Takes the first call monitor whose master's extension equals the user's. The
					// capability then depends on that monitor allowing MakeCall.
					var monitor = objects.Find<MCallMonitor>(p => p.Master.Extension == extension);

					return monitor != null && monitor.ACL.HasAccess(MCallMonitorPermission.MakeCall);
				}

				case WPCapability.Softphone:
				{
					return EnabledModules.Contains("softphone");
				}

				// Any capability not listed above is reported as missing.
				default:
				{
					return false;
				}
			}
		}

		public async Task<WPResult> StopAsync()
		{
			p_Log.Verbose("StopAsync()");

			var request = new Schema.Sessions.SessionStopRequest();

			// The stop response content is not read. Only the outcome flag in send.Result is
			// returned.
			var send = await Context.Connection.SendAsync<Schema.Sessions.SessionStopResponse>(
				this,
				request,
				default(System.Threading.CancellationToken),
				nameof(StopAsync)
			).SuppressContextFlow();

			return send.Result;
		}

		/// <summary>
		/// Called with a start response. It toggles the sub-modules by name and replaces the three
		/// token collections, raising a change notification for each one.
		/// </summary>
		internal void UpdateSession(Schema.Sessions.SessionStartResponse response)
		{
			UpdateEnabledModules(response.EnabledModules);
			UpdateTokens(ref m_EnabledDataObjects, response.EnabledDataObjectTokens, nameof(EnabledDataObjects));
			UpdateTokens(ref m_EnabledModules, response.EnabledModuleTokens, nameof(EnabledModules));
			UpdateTokens(ref m_EnabledObjects, response.EnabledObjectTokens, nameof(EnabledObjects));
		}

		private void RegisterModules(params WPSessionModuleBase[] modules)
		{
			for (int Index = 0, Count = modules.Length; Index < Count; Index++)
			{
				var module = modules[Index];

				m_Modules.Add(module.ModuleName, module);
			}
		}

		private void UpdateEnabledModules(String[] enabledModules, Boolean disableIfMissing = true)
		{
			var names = new String[m_Modules.Count];

			m_Modules.Keys.CopyTo(names, 0);

			for (int Index = 0, Count = names.Length; Index < Count; Index++)
			{
				var name = names[Index];

				// With the default disableIfMissing, a module is enabled only if its name is in
				// the array, and a null array disables every module. Example: registered A and B
				// with the array [A] enables A and disables B. When disableIfMissing is false,
				// every module is enabled.
				if ((enabledModules == null || Array.IndexOf(enabledModules, name) < 0) && disableIfMissing)
				{
					m_Modules[name].Enabled = false;
				}
				else
				{
					m_Modules[name].Enabled = true;
				}
			}

		}

		private void UpdateTokens(ref WPTokenCollection field, IReadOnlyList<WPToken> list, String propertyName)
		{
			// A null or empty list clears the field, and the property getters then report
			// WPTokenCollection.Empty.
			if (list == null || list.Count == 0)
			{
				field = null;
			}
			else
			{
				field = new WPTokenCollection(list);
			}

			// The field is written directly rather than through a setter, so the notification is
			// raised explicitly, even when nothing changed.
			InvokePropertyChanged(propertyName);
		}
	}

	[TODO("other name?")]
	public abstract class WPSessionModuleBase : WPModule
	{
		/// <summary>
		/// Set once in the constructor and checked to be non-null there.
		/// </summary>
		protected readonly WPSession p_Session;

		public WPSession Session
		{
			get { return p_Session; }
		}

		internal WPSessionModuleBase(LogWriter log, WPContext cx, WPSession session) : base(log, cx)
		{
			Constraints.NotNull(session, "session");

			p_Session = session;
		}
	}
}
