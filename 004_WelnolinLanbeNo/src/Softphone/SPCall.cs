/*
 * Models one call as a node in the context's object graph. Its parties are not stored here: each
 * read of Parties or ActiveParties queries the context's object store for SPCallParty objects that
 * report membership in this call. Each command (accept, answer, conference, disconnect, hold, make
 * call, DTMF) builds a request that targets this call, sends it over the context's connection and
 * returns the response's result. New parties can arrive directly as children of the call or as
 * children of an existing party. Both paths lead to OnCallPartyAdded, which also listens on the
 * new party, so nested parties are reported through PartyAdded too.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using TGroupMembership = Welnolin.LanbeNo.Telephony.TGroupMembership;
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Schema.Softphone;
using Welnolin.LanbeNo.Telephony;
using Welnolin.LanbeNo.Monitoring;

namespace Welnolin.LanbeNo.Softphone
{
	public sealed class SPCall : WPObject<SPPermission>
	{
		public const string NAME = "SPCall";

		public event Action<SPCallParty> PartyAdded;

		public int ActiveCallPartyCount
		{
			get
			{
				// Takes one snapshot so the store is queried once. For example, three parties with
				// one of them Disconnected gives 2.
				var parties = Parties;
				if (parties.Count == 0)
					return 0;

				int total = 0;
				for (int i = 0, c = parties.Count; i < c; i++)
				{
					var p = parties[i];
					if (p.State != SPCallState.Disconnected)
						total++;
				}
				return total;
			}
		}

		/// <summary>
		/// Uses the same filter as ActiveCallPartyCount, but applies it inside the store query.
		/// </summary>
		public IReadOnlyList<SPCallParty> ActiveParties => Context.Objects.GetAll<SPCallParty>(p => p.IsMemberOfCall(this) && p.State != SPCallState.Disconnected);

		/// <summary>
		/// The field starts at -1, meaning no limit was reported. Any stored value of 0 or more
		/// makes this true.
		/// </summary>
		public bool HaveMaxActiveParties => m_maxActiveParties >= 0;

		public bool HaveMaxHeldParties => m_maxHeldParties >= 0;

		private SPCallDirection m_initialDirection;
		public SPCallDirection InitialDirection
		{
			get => m_initialDirection;
			internal set => this.SetPropertyComparableStruct(ref m_initialDirection, value);
		}

		private int m_maxActiveParties = -1;
		public int MaxActiveParties
		{
			get
			{
				var value = m_maxActiveParties;
				// Both -1 and 0 read as 0, so a caller must check HaveMaxActiveParties to tell "no
				// limit reported" (-1, false) from a limit of 0 (true).
				if (value <= 0)
					return 0;

				return value;
			}
			internal set => this.SetPropertyEquatableStruct(ref m_maxActiveParties, value);
		}

		private int m_maxHeldParties = -1;
		public int MaxHeldParties
		{
			get
			{
				var value = m_maxHeldParties;
				// Same mapping as MaxActiveParties: -1 and 0 both read as 0, and
				// HaveMaxHeldParties tells the two apart.
				if (value <= 0)
					return 0;

				return value;
			}
			internal set => this.SetPropertyEquatableStruct(ref m_maxHeldParties, value);
		}

		public override string ObjectType => NAME;

		public IReadOnlyList<SPCallParty> Parties => Context.Objects.GetAll<SPCallParty>(p => p.IsMemberOfCall(this));

		public SPCallType Type
		{
			// Recomputed from the current parent on each read; nothing is cached.
			get
			{
				var parent = Parent;
				switch (parent)
				{
					case SPLine _:
						return SPCallType.Softphone;
					// A personal queue membership maps to Queue. Every other group type maps to
					// Group.
					case TGroupMembership g:
						switch (g.GroupType)
						{
							case TGroupType.PersonalQueue:
								return SPCallType.Queue;
							default:
								return SPCallType.Group;
						}
					case MMonitor _:
					case MCallMonitor _:
					case MCallSSMonitor _:
						return SPCallType.Monitor;
					// Also reached when there is no parent, since type patterns never match null.
					// The log then shows an empty type.
					default:
						if (p_Log.IsVerboseEnabled)
							p_Log.Verbose($"Unsupported {nameof(SPCallType)}: '{parent?.GetType()}'");
						return SPCallType.Unknown;
				}
			}
		}

		/// <summary>
		/// Creates a new object instance.
		/// </summary>
		internal SPCall(LogWriter log, WPContext cx) : base(log, cx)
		{
		}

		public async Task<WPResult> AcceptAsync()
		{
			p_Log.Verbose($"{ nameof(AcceptAsync) }()");

			var req = new SPAcceptRequest
			{
				Target = new WPTarget(this),
			};

			var r = await Context.Connection.SendAsync<SPAcceptResponse>(this, req).SuppressContextFlow();
			return r.Result;
		}

		public async Task<WPResult> AnswerAsync()
        {
			p_Log.Verbose($"{ nameof(AnswerAsync) }()");

			var req = new SPAnswerRequest
			{
				Target = new WPTarget(this),
			};

			var r = await Context.Connection.SendAsync<SPAnswerResponse>(this, req).SuppressContextFlow();
			return r.Result;
		}

		[WPToken.Object(NAME, 2)]
		public async Task<WPResult> ConferenceAsync()
		{
			p_Log.Verbose($"{nameof(ConferenceAsync)}()");

			var req = new SPConferenceRequest
			{
				Target = new WPTarget(this),
			};

			var r = await Context.Connection.SendAsync<SPConferenceResponse>(this, req).SuppressContextFlow();
			return r.Result;
		}

		public async Task<WPResult> DisconnectAsync(SPCallDisconnectCause cause = SPCallDisconnectCause.Normal)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose($"{nameof(DisconnectAsync)}({cause})");

			var req = new SPDisconnectRequest
			{
				Target = new WPTarget(this),
				Cause = cause,
			};

			var r = await Context.Connection.SendAsync<SPDisconnectResponse>(this, req).SuppressContextFlow();
			return r.Result;
		}

		public async Task<WPResult> HoldAsync(HoldOptions options = null)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose($"{ nameof(HoldAsync) }()");

			var req = HoldOptions.CreateRequest(options, new WPTarget(this));

			var r = await Context.Connection.SendAsync<SPHoldResponse>(this, req).SuppressContextFlow();
			return r.Result;
		}

		public async Task<WPResult> MakeCallAsync(Uri targetUri, MakeCallOptions options = null)
		{
			// A null URI is rejected before anything is logged or sent.
			Constraints.NotNull(targetUri, nameof(targetUri));
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose($"{nameof(MakeCallAsync)}({targetUri})");

			// A non-dialable URI returns a CommandFailed result without contacting the connection.
			if (!targetUri.IsDialableUri())
				return new WPResult(ErrorCode.CommandFailed, "non-dialable URI");

			var req = MakeCallOptions.CreateRequest(targetUri, options, new WPTarget(this));

			var r = await Context.Connection.SendAsync<SPMakeCallResponse>(this, req).SuppressContextFlow();
			return r.Result;
		}

		public async Task<WPResult> SendDtmf(string dtmfString)
		{
			// Null or empty digit strings are rejected before any request is built.
			Constraints.NotNullOrEmpty(dtmfString, nameof(dtmfString));
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose($"{ nameof(SendDtmf) }({dtmfString})");

			var r = new SPSendDtmfRequest
			{
				Target = new WPTarget(this),
				DigitString = dtmfString,
			};

			var o = await Context.Connection.SendAsync<SPSendDtmfResponse>(this, r).SuppressContextFlow();
			return o.Result;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
                // Drops all subscribers so the disposed call no longer holds references to them.
                PartyAdded = null;
			}

			base.Dispose(disposing);
		}

		protected override void OnChildAdded(WPObject obj)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose($"{nameof(OnChildAdded)}({obj})");

			// Children other than parties are ignored.
			if (!(obj is SPCallParty party))
				return;

			OnCallPartyAdded(party);
		}

		/// <summary>
		/// Runs when a child is added under a party, so parties nested below other parties still
		/// raise PartyAdded on this call.
		/// </summary>
		private void Party_ChildAddedEvent(WPObject self, WPObject obj)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose($"{nameof(Party_ChildAddedEvent)}({self}, {obj})");

			if (!(obj is SPCallParty party))
				return;

			OnCallPartyAdded(party);
		}

		private void OnCallPartyAdded(SPCallParty party)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose($"{nameof(OnCallPartyAdded)}({party})");

			// Subscribes before raising the event, so children that the new party gains later are
			// reported as well.
			party.ChildAddedEvent += Party_ChildAddedEvent;
			// Copying the delegate to a local keeps the null check and the invocation on the same
			// instance.
			var handler = PartyAdded;
			handler?.Invoke(party);
		}
	}
}
