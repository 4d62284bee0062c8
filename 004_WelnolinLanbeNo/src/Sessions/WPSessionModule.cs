/*
 * Starts the application's server session. It describes the device, language and app to the server
 * and records the returned session id. It then applies log-service settings and enables or
 * disables the context's modules from the returned module tokens. Finally it waits for the session
 * object to appear in the object store, so it can update and return it. Current resolves that
 * object from the stored id. The softphone and wallboard modules are created with this module and
 * disposed with it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

using Welnolin.Log;
using Welnolin.Runtime.Platform;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Schema.Sessions;
using Welnolin.LanbeNo.Softphone;
using Welnolin.LanbeNo.Wallboard;

namespace Welnolin.LanbeNo.Sessions
{
	public sealed class WPSessionModule : WPModule
	{
		public const String NAME = "WPSession";
		/// <summary>
		/// Sent as ProtocolVersion in each start request. Because it is a mutable static, changing
		/// it affects later requests from every instance.
		/// </summary>
		public static int DefaultProtocolVersion = 4;

		private String m_currentSessionId;
		private readonly SPModule m_SoftphoneModule;
		private readonly WBModule m_WallboardModule;

		public WPSession Current
		{
			get
			{
				var current = m_currentSessionId;

				if (!String.IsNullOrEmpty(current))
				{
					// Without a recorded id no lookup is made and the result is null.
					return p_Context.Objects.GetObject<WPSession>(current);
				}

				return null;
			}
		}

		public override String ModuleName
		{
			get { return NAME; }
		}

		public SPModule Softphone
		{
			get { return m_SoftphoneModule; }
		}

		public WBModule Wallboard
		{
			get { return m_WallboardModule; }
		}

		internal WPSessionModule(LogWriter log, WPContext cx) : base(log, cx)
		{
			m_SoftphoneModule = new SPModule(log["Softphone"], cx);
			m_WallboardModule = new WBModule(log["Wallboard"], cx);
		}

		[Obsolete("use StartAsync(WPSessionStartOptions, CancellationToken) instead")]
		public Task<WPOutput<WPSession>> StartAsync(CancellationToken cancellationToken = default(CancellationToken))
		{
			// Forwards with no options, so the language falls back to the platform culture and no
			// explicit mode or existing session id is sent.
			return StartAsync(null, cancellationToken);
		}

		public async Task<WPOutput<WPSession>> StartAsync(WPSessionStartOptions options, CancellationToken cancellationToken = default(CancellationToken))
		{
			p_Log.Verbose("StartAsync()");

			// A second start while an id is held returns the existing session without contacting
			// the server.
			if (!String.IsNullOrEmpty(m_currentSessionId))
			{
				p_Log.Info("attempt to start session when it has already been started");

				return new WPOutput<WPSession>(Context.Objects.GetObject<WPSession>(m_currentSessionId));
			}

			var platform = Platform.Current;
			var platformInformation = platform.Information;
			var operatingSystem = platform.OperatingSystem;

			// SessionId here is always null or empty, because the method has already returned
			// otherwise. Resuming a session goes through options.ExistingSessionId instead.
			var request = new SessionStartRequest {
				Device = new WPDevice {
					Class = platformInformation.DeviceClass,
					Uid = Platform.Current.DeviceId.ToString(),
					Os = new WPDevice.OS {
						Arch = platformInformation.CPUArch,
						Name = operatingSystem.Name,
						Platform = operatingSystem.Platform,
						Token = null,
						Version = operatingSystem.Version.ToString()
					}
				},
				Language = options?.Language ?? Platform.Current.Culture.Name,
				ProtocolVersion = DefaultProtocolVersion,
				SessionId = m_currentSessionId,
				App = Context.GetAppInfo(),
				ExplicitMode = options?.ExplicitMode,
				ExistingSessionId = options?.ExistingSessionId,
			};

			if (p_Log.IsVerboseEnabled)
			{
				p_Log.Verbose("language: " + request.Language + ", explicit mode: " + request.ExplicitMode);
			}

			var send = await p_Context.Connection.SendAsync<SessionStartResponse>(
				this,
				request,
				cancellationToken,
				nameof(StartAsync)
			).SuppressContextFlow();

			if (send.Result)
			{
				m_currentSessionId = send.Response.SessionId;

				if (p_Log.IsVerboseEnabled)
				{
					// Logs only whether a log-service token is present, never its value.
					p_Log.Verbose("session id: " + m_currentSessionId + "; LogSericeToken: " + (String.IsNullOrEmpty(send.Response.LogServiceToken) ? "(none)" : "(set)"));
				}

				// Assigned even when the response carries no token.
				LogService.Token = send.Response.LogServiceToken;

				var appInfo = send.Response.AppInfo;

				if (appInfo != null)
				{
					// The update notification is not awaited, so the start does not wait for it.
					p_Context.Core.InvokeUpdateAvailable(appInfo).Forget();
				}

				var identity_dob = send.Response.IdentityDataObject;
				// The identity data object is built once here and attached on both paths below.
				var created = identity_dob != null ? DataObjects.DataObject.CreateObject(Context, identity_dob, false, DataObjects.DataObjectContext.Default) : null;

				if (identity_dob != null)
				{
					// The identity is attached through Current, which needs the session object to
					// be loaded already. If it is not, the identity is attached once the object arrives.
					if (created != null)
					{
						var current = Current;

						if (current != null)
						{
							current.IdentityDataObject = created.AsUser();
						}
					}
				}

				// Runs before the wait below, so module enabled state is applied even if the
				// session object never arrives.
				UpdateModulesEnabled(send.Response.EnabledModuleTokens);

				if (String.IsNullOrEmpty(m_currentSessionId))
				{
					p_Log.Warn("session start request was a success but no session identifier returned");
				}
				else
				{
					// Waits up to 5 * 1000 = 5000 ms, ignoring the caller's cancellation token. On
					// timeout the method falls through and returns a result without a session.
					var obj = await Context.Objects.WaitForObject(m_currentSessionId, 5 * 1000, default(CancellationToken)).SuppressContextFlow() as WPSession;

					if (obj == null)
					{
						p_Log.Warn("timeout when waiting for session object with id: " + m_currentSessionId);
					}
					else
					{
						p_Log.Info("session started (and retreived) with id: " + m_currentSessionId);

						// Applies the token collections and sub-module flags from the same
						// response to the session object itself.
						obj.UpdateSession(send.Response);

						if (created != null)
						{
							// Attached again here because the earlier attempt through Current may
							// have found no object.
							obj.IdentityDataObject = created.AsUser();
						}

						Context.CustomActionBroker.Execute((CustomActionType) CustomActionTypeId.WPAppLogonEvent, obj);

						// Later log entries carry the session mode name as the wpMode parameter.
						LogService.DefaultParameters["wpMode"] = obj.SessionModeName;

						return new WPOutput<WPSession>(obj);
					}
				}
			}

			// Reached on failure, on a missing id or on timeout. Only the success flag is
			// returned, so a timed-out start still reports success without a session.
			return new WPOutput<WPSession>(send.Result);
		}

		protected override void Dispose(Boolean disposing)
		{
			if (disposing)
			{
				m_SoftphoneModule.Dispose();
				m_WallboardModule.Dispose();
			}
		}

		private void UpdateModulesEnabled(IReadOnlyList<WPToken> list)
		{
			var current = p_Context.Modules;

			// A non-empty token list enables the named modules and disables every other module in
			// the context. A null or empty list disables all of them.
			if (list != null && list.Count != 0)
			{
				var enabled = new Dictionary<String, WPModule>();

				foreach (var kvp in current)
				{
					enabled.Add(kvp.Key, kvp.Value);
				}

				// missing starts as a copy of all modules. Each module named by a token has its
				// entry set to null, so only the unnamed ones remain to be disabled. Example:
				// modules A, B and C with tokens [A, X] enable A, log X as unknown, and disable B
				// and C.
				var missing = new Dictionary<String, WPModule>(enabled);

				for (int Index = 0, Count = list.Count; Index < Count; Index++)
				{
					var token = list[Index];
					var name = token.Name;

					if (enabled.TryGetValue(name, out var module))
					{
						module.Enabled = true;
						module.ServerVersion = token.Version;

						missing[name] = null;

						if (p_Log.IsVerboseEnabled)
						{
							p_Log.Verbose("token: " + token);
						}
					}
					else if (p_Log.IsDebugEnabled)
					{
						p_Log.Debug("unknown module: " + name);
					}
				}

				foreach (var module in missing.Values)
				{
					if (module != null)
					{
						module.Enabled = false;
					}
				}
			}
			else
			{
				foreach (var module in current.Values)
				{
					module.Enabled = false;
				}
			}
		}
	}
}
