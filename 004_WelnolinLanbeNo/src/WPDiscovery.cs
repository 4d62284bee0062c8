using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Welnolin.LanbeNo {
	/// <summary>
	/// A discovery utility for locating all available WP service end-point candidates.
	/// </summary>
	/// <remarks>
	/// <para>
	/// This service is meant to be a helper to reduce the workload for a client that wants to validate or connect to a
	/// certain DataUnity server. When connecting directly to such a server, a client <see cref="WPClient"/> instance
	/// needs to know the server's exact FQDN and the port to connect to. This facility helps you (the client) in
	/// determining those details; it contains several methods for discovering, and where possible automatically making
	/// contact with one or multiple DataUnity services running on that FQDN and port.
	/// </para>
	/// <para>
	/// If multiple instances of a DataUnity (<c>dtserver</c>) instance are running on the same server listening on
	/// different ports, the discovery facility tries to locate all those instances so you can decide which one to
	/// connect to in the case that the client will need to authenticate.
	/// </para>
	/// </remarks>
	public sealed class WPDiscovery : IDisposable {
		/// <summary>
		/// Describes a discovered service candidate.
		/// </summary>
		/// <remarks>
		/// Currently, this class (and the discovery mechanism) are very limited. The only property of interest to
		/// clients at this time is the <see cref="RemoteUri"/> or primarily the
		/// <see cref="System.Uri.Authority"/> of that URI that locates a WP service.
		/// </remarks>
		[TODO("display name?")]
		[TODO("information about the method used for discovering the candidate")]
		public sealed class Candidate {
			/// <summary>
			/// Determines the authentication method supported by the server.
			/// </summary>
			public readonly AuthenticationMethod Authentication;

			/// <summary>
			/// Provides additional features to the client. Refer to <see cref="WPClientOptions.Features"/>.
			/// </summary>
			public readonly WPTokenCollection Features;

			/// <summary>
			/// Determines whether <see cref="Features"/> is available or not.
			/// </summary>
			public readonly bool HasFeatures;

			/// <summary>
			/// The URI candidate of the service as communicated by the server (or resolved by the client).
			/// </summary>
			public readonly Uri RemoteUri;


			/// <summary>
			/// The profile for communication with WP service endpoints.
			/// </summary>
			[Obsolete("Use RemoteUri instead")]
			public CommunicationProfile CommunicationProfile {
				get { return WPUtility.GetProfile(this.RemoteUri.Scheme); }
			}

			/// <summary>
			/// Whether the candidate is using a well-known TCP-port for its respective communication profile (80 for
			/// HTTP/WS and 443 for HTTPS/WSS) or not.
			/// </summary>
			public bool IsDefaultPort {
				get {
					return ((this.RemoteUri.Scheme == "http" || this.RemoteUri.Scheme == "ws") && this.RemoteUri.Port == 80)
						|| ((this.RemoteUri.Scheme == "https" || this.RemoteUri.Scheme == "wss") && this.RemoteUri.Port == 443);
				}
			}

			/// <summary>
			/// Whether the candidate is using a secure communication protocol or not.
			/// </summary>
			public bool IsSecure {
				get { return WPUtility.IsSecure(this.RemoteUri); }
			}

			/// <summary>
			/// Whether the candidate is using WebSockets or not.
			/// </summary>
			public bool IsWebSockets {
				get { return (this.RemoteUri.Scheme == "ws" || this.RemoteUri.Scheme == "wss"); }
			}

			/// <summary>
			/// The host of the candidate's service.
			/// </summary>
			/// <remarks>
			/// This property returns <see cref="System.Uri.Host"/>.
			/// </remarks>
			[Obsolete("Use RemoteUri instead")]
			public string RemoteHost {
				get { return this.RemoteUri.Host; }
			}

			/// <summary>
			/// The IP port of the candidate's service.
			/// </summary>
			/// <remarks>
			/// This property return <see cref="Uri.Port"/>.
			/// </remarks>
			[Obsolete("Use RemoteUri instead")]
			public int RemotePort {
				get { return this.RemoteUri.Port; }
			}

			internal Candidate(AuthenticationMethod method, Uri uri, WPTokenCollection features, bool hasFeatures) {
				Constraints.NotNull(uri, "uri");

				this.Authentication = method;
				this.RemoteUri = uri;
				this.Features = features;
				this.HasFeatures = hasFeatures;
			}

			/// <summary>
			/// Returns a string representation of this object.
			/// </summary>
			/// <returns><i>implementation specific value</i></returns>
			public override string ToString() {
				return string.Concat("Authentication=", this.Authentication.ToString(), " RemoteUri=", this.RemoteUri?.ToString(), " HasFeatures=", this.HasFeatures.ToString());
			}
		}


		/// <summary>
		/// Occurs when a candidate has been discovered.
		/// </summary>
		/// <alert class="warning">There may be an event handler that blocks.</alert>
		public event EventHandler<WPDiscoveryCandidateEventArgs> CandidateDetected;


		private int m_lock;
		private readonly List<Candidate> m_Candidates = new List<Candidate>();
		private readonly LogWriter m_Log;
		private readonly DiscoverMethod[] m_Methods = new[] {
			new DNSSRVMethodWithRESTChannels()
		};


		/// <summary>
		/// A read-only list containing the candidates detected or available during the current discover operation.
		/// </summary>
		public IReadOnlyList<Candidate> Candidates {
			get { lock(this.m_Candidates) { return this.m_Candidates.ToArray(); } }
		}

		/// <summary>
		/// Whether the discover operation is currently running or not.
		/// </summary>
		/// <seealso cref="DiscoverAsync"/>
		public bool IsRunning {
			get { return (this.m_lock != 0); }
		}


		internal WPDiscovery(LogWriter log) {
			Constraints.NotNull(log, "log");
			this.m_Log = log;
		}

		/// <summary>
		/// Executes the discover process and may (likely given sufficient time) produce some outcome.
		/// </summary>
		/// <remarks>
		/// This method can run only once at a time. The async operation is completed when all candidates have been
		/// detected (but not necessarily resolved or tested). During the operaton, the currently known candidates can
		/// be accessed via <see cref="Candidates"/>.
		/// </remarks>
		public async Task<WPResult> DiscoverAsync(WPDiscoveryOptions options, CancellationToken cancellationToken) {
			this.m_Log.Verbose(nameof(DiscoverAsync) + "()");

			// CompareExchange admits only one caller at a time: the first call swaps 0 to 1 and
			// proceeds, and a concurrent call sees 1 and returns BUSY at once instead of waiting.
			if (Interlocked.CompareExchange(ref this.m_lock, 1, 0) != 0) {
				this.m_Log.Info("discover process already running");
				return WPResult.FromCode(ErrorCode.BUSY);
			}

			try {
				// Candidates from an earlier run are dropped here, so the Candidates list only
				// ever reflects the current run.
				lock(this.m_Candidates) {
					this.m_Candidates.Clear();
				}

				//
				//	prepare: for each discover method, a task is started
				//
				Task[] tasks = new Task[this.m_Methods.Length];
				for(int i = 0, l = tasks.Length; i < l; ++i) {
					DiscoverMethod method = this.m_Methods[i];
					// Each method gets its own log channel, keyed by the method's type name, so
					// output from parallel methods can be told apart.
					tasks[i] = method.Execute(this.m_Log[method.GetType().Name], this.CandidateDetectedCallback, cancellationToken);
				}

				// the discovery method performs the logic; the candidate detection is handled via a call of the CandidateDetectedCallback handler

				//
				//	let all the discover methods do their work; won't take this method for further processing until all got done
				//

				await Task.WhenAll(tasks).SuppressContextFlow();
				return WPResult.Success;
			}
			finally {
				// Resetting in finally means a method task that throws or is cancelled still
				// releases the guard, so a later DiscoverAsync call is not rejected with BUSY
				// forever.
				this.m_lock = 0;
			}
		}

		/// <summary>
		/// Creates a single candidate and (optionally) resolves to additional candidates using <paramref name="uri"/>.
		/// </summary>
		/// <remarks>
		/// Currently, this method is specifically geared to tackle QCP-relay scenarios on-premise, in which the client
		/// (i.e. lync, skype etc.) does not know the fqdn of the addressed dtwpserver instance. The method will attempt
		/// to resolve all registered and available WP services for the client to take advantage of this specific case.
		/// </remarks>
		public async Task<Tuple<Result, IReadOnlyList<Candidate>>> QueryCandidatesAsync(Uri uri, CancellationToken cancellationToken) {
			Constraints.NotNull(uri, "uri");
			if(this.m_Log.IsVerboseEnabled) this.m_Log.Verbose(nameof(QueryCandidatesAsync) + "(" + uri + ", " + cancellationToken + ")");

			switch(uri.Scheme) {
			case "http":
			case "https":
			case "ws":
			case "wss":
				break;
			default:
				throw new NotSupportedException("URI scheme not supported: " + uri);
			}

			// The scheme check before this call limits queries to http, https, ws and wss, so the
			// ws rewrite in the query covers every other case.
			return await QueryRESTChannelsInternal(this.m_Log, uri).SuppressContextFlow();
		}

		void IDisposable.Dispose() {
			this.m_Log.Verbose(nameof(IDisposable.Dispose) + "()");

			for(int i = 0, l = this.m_Methods.Length; i < l; ++i) {
				this.m_Methods[i].Dispose();
			}

			// Clearing the event detaches all handlers so a callback from a still-running task
			// cannot reach disposed subscribers.
			CandidateDetected = null;
		}

		private void CandidateDetectedCallback(Candidate candidate) {
			// Method tasks can report candidates concurrently; the lock serialises writes, and
			// Candidates readers take it to copy the list.
			lock(this.m_Candidates) {
				this.m_Candidates.Add(candidate);
			}

			// The handler runs outside the lock and on the discovering task's thread, so a
			// blocking handler stalls that discovery method but not list access.
			this.CandidateDetected?.Invoke(this, new WPDiscoveryCandidateEventArgs(candidate));
		}

		private static async Task<Tuple<Result, IReadOnlyList<Candidate>>> QueryRESTChannelsInternal(LogWriter log, Uri uri) {
			//
			//	process uri
			//
			UriBuilder builder = new UriBuilder(uri);
			// The channels document is served over plain HTTP(S), so ws maps to http and wss to
			// https; http and https pass through unchanged.
			switch(builder.Scheme) {
			case "ws":
				builder.Scheme = "http";
				break;
			case "wss":
				builder.Scheme = "https";
				break;
			}
			WPUtility.AppendPath(builder, "api/channels");
			Uri uri_api_channels = builder.Uri;
			if(log.IsDebugEnabled) log.Debug("HTTP request URI for API channels: " + uri_api_channels);

			Result<Schema.REST.ChannelsRoot> result = await Platform.Current.Networking.GetWebResource<Schema.REST.ChannelsRoot>(uri_api_channels).SuppressContextFlow();
			if(result.Code != ErrorCode.NONE) {
				log.Info("unable to request REST channels: " + result);
				// On a failed request the list is null rather than empty; callers must check the
				// Result before using Item2.
				return new Tuple<Result, IReadOnlyList<Candidate>>(result, null);
			}

			//
			//	the resolver engine has produced some results (even if there are none):
			//	at this point, we're inspecting the results for candidates that will connect to the server
			//

			List<Candidate> candidates = new List<Candidate>();
			Schema.REST.ChannelsRoot root = result.Value;
			if(root.Channels != null && root.Channels.Length > 0) {
				// Sorts in place by descending Weight (y against x), so a channel with weight 10
				// comes before one with weight 5 and the returned candidates keep that order.
				Array.Sort(root.Channels, (x, y) => y.Weight.CompareTo(x.Weight));

				for (int i = 0, l = root.Channels.Length; i < l; ++i) {
					Schema.REST.Channel channel = root.Channels[i];

					if (log.IsVerboseEnabled) log.Verbose("channel #" + i + ": " + channel);
					if (channel.IsValid == false) {
						continue;
					}

					switch (channel.Name) {
					case "websocket":
						if (Platform.Current.Supports(PlatformFeature.WebSockets) == false) {
							continue;
						}
						if (channel.HasProtocol("vnd.welnolin.wp-api+json-rpc") == false) {
							continue;
						}
						break;
					case "longpolling":
						if (channel.HasAccept("application/vnd.welnolin.wp-api+json-rpc") == false) {
							continue;
						}
						break;
					default:
						if (log.IsVerboseEnabled) log.Verbose("unknown channel: " + channel.Name);
						continue;
					}


					AuthenticationMethod method = AuthenticationMethod.Custom;
					// Integrated wins when both Integrated and Digest are offered; on a platform
					// without integrated security such a channel is dropped even if it also offers
					// Digest.
					if (channel.HasAuthScheme("NTLM") || channel.HasAuthScheme("Negotiate")) {
						if (Platform.Current.Supports(PlatformFeature.IntegratedSecurity) == false) {
							if (log.IsVerboseEnabled) log.Verbose("found channel that supports NTLM and/or Negotiate though platform does not; ignoring");
							continue;
						}

						method = AuthenticationMethod.Integrated;
					}
					else if (channel.HasAuthScheme("Digest") == false) {
						if (log.IsVerboseEnabled) log.Verbose("unknown or missing auth scheme(s): " + string.Join(", ", channel.AuthSchemes));
						continue;
					}


					Uri uri2;
					if (string.IsNullOrEmpty(channel.Uri) == false) {
						if (channel.Uri.StartsWith("/")) {
							UriBuilder builder2 = new UriBuilder(uri);
							builder2.Path = channel.Uri.TrimStart('/').TrimEnd('/');
							uri2 = builder2.Uri;
						}
						else if (channel.Uri.Contains("://")) {
							try {
								UriBuilder builder2 = new UriBuilder(channel.Uri);
								if(string.IsNullOrEmpty(builder2.Path) == false) {
									builder2.Path = builder2.Path.TrimEnd('/');
								}
								uri2 = builder2.Uri;
							}
							catch (Exception ex) {
								log.Warn("invalid channel URI '" + channel.Uri + "': " + ex.Message);
								continue;
							}
						}
						else {
							log.Info("unsupported channel URI: " + channel.Uri);
							continue;
						}
					}
					else {
						// With no channel URI, the candidate is the URI that was queried, with its
						// original ws or wss scheme rather than the rewritten http one.
						uri2 = uri;
					}


					WPTokenCollection features = WPTokenCollection.Empty;
					// Features are read only when the document version is above 1; otherwise the
					// candidate gets the empty collection, yet it is still flagged as having
					// features.
					if(root.Version > 1 && channel.Features != null && channel.Features.Length > 0) {
						features = new WPTokenCollection(channel.Features);
					}


					candidates.Add(new Candidate(method, uri2, features, hasFeatures: true));
				}
			}

			return new Tuple<Result, IReadOnlyList<Candidate>>(Result.Success, candidates);
		}
		private static async Task<bool> ResolveUsingRESTChannels(LogWriter log, Action<Candidate> callback, Candidate candidate, CancellationToken cancellationToken) {
			//
			//	try to call /api/channels
			//
			Tuple<Result, IReadOnlyList<Candidate>> rresult = await QueryRESTChannelsInternal(log, candidate.RemoteUri).SuppressContextFlow();
			IReadOnlyList<Candidate> candidates = rresult.Item2;
			// Returning false on failure or on zero usable channels lets the caller fall back to
			// the bare SRV candidate instead of losing the record.
			if (!(bool)rresult.Item1 || candidates == null || candidates.Count == 0) {
				return false;
			}


			for(int i = 0, m = candidates.Count; i < m; ++i) {
				Candidate candidate2 = candidates[i];

				if(log.IsDebugEnabled) log.Debug("new candidate resolved using REST channels: " + candidate2);
				callback(candidate2);
			}

			return true;
		}

		private abstract class DiscoverMethod : IDisposable {
			public abstract void Dispose();
			public abstract Task Execute(LogWriter log, Action<Candidate> callback, CancellationToken cancellationToken);
		}

		private sealed class WelnolinServicesMethod {
		}

		private class DNSSRVMethod : DiscoverMethod {
			public override void Dispose() {
			}

			public override Task Execute(LogWriter log, Action<Candidate> callback, CancellationToken cancellationToken) {
				// Platforms without resource record lookups finish at once with no candidates
				// rather than failing.
				if(Platform.Current.Supports(PlatformFeature.ResourceRecords) == false) {
					log.Info("DNS not supported by platform");
					return Empty.Task;
				}


				string authority = Platform.Current.Security.Account.DomainName;
				if(string.IsNullOrEmpty(authority)) {
					log.Info("no domain name available in context for DNS lookup");
					return Empty.Task;
				}


				var profile = CommunicationProfile.WebSocketSecure_JsonRpc;
				// Without WebSockets support every SRV candidate uses long polling instead.
				if(Platform.Current.Supports(PlatformFeature.WebSockets) == false) {
					log.Info("current platform does not support WebSockets; will use longpolling instead");
					profile = CommunicationProfile.HttpsLongPolling_JsonRpc;
				}


				//
				//	this will try to resolve both insecure and secure end-points (however, does not resolve insecure web sockets!!)
				//
				var resultSecure = QuerySRVRecords(log, callback, cancellationToken,
					"_dtwpsrvdiscover", "_tcp", authority, AuthenticationMethod.Custom, profile
				);


				return Task.WhenAll(resultSecure);
			}

			protected virtual Task CandidateReady(LogWriter log, Action<Candidate> callback, Candidate candidate, CancellationToken cancellationToken) {
				callback(candidate);
				return Empty.Task;
			}

			private async Task QuerySRVRecords(LogWriter log, Action<Candidate> callback, CancellationToken cancellationToken, string service, string protocol, string domain, AuthenticationMethod method, CommunicationProfile profile) {
				if (log.IsVerboseEnabled) log.Verbose("service=" + service + " protocol=" + protocol + " domain=" + domain);

				IReadOnlyList<Welnolin.Net.TransportAddress> addresses = await Platform.Current.Networking.Dns.QuerySRVRecords(service, protocol, domain, cancellationToken).SuppressContextFlow();
				if(log.IsDebugEnabled) log.Debug($"count: {addresses.Count}");

				if (addresses.Count > 0) {
					for (int i = 0, l = addresses.Count; i < l; ++i) {
						Welnolin.Net.TransportAddress addr = addresses[i];
						if (log.IsVerboseEnabled) log.Verbose($"service={service} protocol={protocol} domain={domain} [{i}]: {addr}");

						var profile2 = profile;
						// Port 80 downgrades the chosen profile to its insecure form, e.g. wss
						// becomes ws and https long polling becomes http; every other port keeps
						// the secure profile.
						if (addr.Port == 80) {
							if (profile2 == CommunicationProfile.WebSocketSecure_JsonRpc) {
								profile2 = CommunicationProfile.WebSocket_JsonRpc;
							}
							else if (profile2 == CommunicationProfile.HttpsLongPolling_JsonRpc) {
								profile2 = CommunicationProfile.HttpLongPolling_JsonRpc;
							}
						}


						var builder2 = new UriBuilder() {
							Scheme = WPUtility.GetUriScheme(profile2),
							Host = addr.Host.ToString(),
							Port = addr.Port
						};

						Uri uri = builder2.Uri;

						//
						//	The weigth is ignored here at this time; the probability is to allow the client to announce different priorities during the registration process.
						//	The outcome should be instantiation of a <code>Candidate</code>.
						//
						Candidate candidate = new Candidate(method, uri, WPTokenCollection.Empty, hasFeatures: false);
						// Records are handled one after another; each candidate's resolution is
						// awaited before the next SRV record is processed.
						await CandidateReady(log, callback, candidate, cancellationToken).SuppressContextFlow();
					} // next record
				}
			}
		}

		private class DNSSRVMethodWithRESTChannels : DNSSRVMethod {
			protected override async Task CandidateReady(LogWriter log, Action<Candidate> callback, Candidate candidate, CancellationToken cancellationToken) {
				// A successful channels query reports its own candidates; the raw SRV candidate is
				// reported only when that query yields nothing.
				if(await ResolveUsingRESTChannels(log, callback, candidate, cancellationToken).SuppressContextFlow()) {
					return;
				}

				await base.CandidateReady(log, callback, candidate, cancellationToken).SuppressContextFlow();
			}
		}
	}


	/// <summary>
	/// Provides additional information to event handlers of <see cref="WPDiscovery.CandidateDetected"/>.
	/// </summary>
	public sealed class WPDiscoveryCandidateEventArgs : EventArgs {
		/// <summary>
		/// The detected candidate.
		/// </summary>
		public readonly WPDiscovery.Candidate Candidate;

		internal WPDiscoveryCandidateEventArgs(WPDiscovery.Candidate candidate) {
			Constraints.NotNull(candidate, "candidate");
			this.Candidate = candidate;
		}

		/// <summary>
		/// Returns a string representation of this object.
		/// </summary>
		/// <returns>Candidate.ToString()</returns>
		public override string ToString() {
			return this.Candidate.ToString();
		}
	}

	/// <summary>
	/// Provides options which change the default behavior of the discover process.
	/// </summary>
	/// <remarks>
	/// To assign a value for an option during client construction, refer to <see cref="WPClientOptions.Discovery"/>.
	/// </remarks>
	public sealed class WPDiscoveryOptions {
		/// <summary>
		/// Force the discover process to assume a fully-qualified domain name for the DataUnity LanbeNo server.
		/// </summary>
		/// <remarks>
		/// The value is expected to be specified as described in the FQDN quick-start documentation of the product.
		/// </remarks>
		/// <example>
		/// A connection to tenant @somecompany requesting a DataUnity LanbeNo server by using a relay service
		/// for that tenant expects the value of this property to be the tenant, a slash and the relay service's host:
		/// <code>@somecompany/relay-host</code>.
		/// </example>
		/// <seealso cref="UserName"/>
		/// <phone-license>
		/// In DataUnity LanbeNo, this option currently has no effect.
		/// </phone-license>
		public string FQDN;

		/// <summary>
		/// Hint as to the authenticating user's account's name.
		/// </summary>
		public string UserName;


		/// <summary>
		/// Creates an independent copy of this object.
		/// </summary>
		public WPDiscoveryOptions Clone() {
			return (WPDiscoveryOptions)this.MemberwiseClone();
		}

		/// <summary>
		/// Returns a string representation of this object.
		/// </summary>
		/// <returns>implementation specific value</returns>
		public override string ToString() {
			return "FQDN=" + this.FQDN;
		}
	}
}
