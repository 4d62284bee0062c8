/*
 * Presents a telephony group member, with an optional user, as a UI content item whose logged-on
 * state and logon/logoff permissions are raised as change notifications. The constructor copies
 * the member's current values and subscribes to the member's and the user's PropertyChanged. The
 * handlers re-read the member or re-raise IsFree. Logon and Logoff start async member calls
 * without awaiting them. Dispose unsubscribes and clears both references, after which the handlers
 * and commands return early.
 */
using System;
using System.ComponentModel;
using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.Telephony;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
	public sealed class GroupMember : ContentItemBase, IGroupMember, IComparable
	{
		bool _disposed;
		readonly string _groupAddress;
		bool _isLoggedOn;
		TGroupMember _member;
		bool _canLogOn;
		bool _canLogOff;
		IUser _user;

		/// <summary>
		/// Title falls back to the address when the user's title is null or blank. The user is
		/// monitored, with the group address as prefix, only when a user exists and the address is
		/// non-blank.
		/// </summary>
		public GroupMember(TGroupMember member, IUser user, string groupAddress, LogWriter log) : base(log[$"member#{member.Address}"])
		{
			_member = member ?? throw new ArgumentNullException(nameof(member));
			_groupAddress = groupAddress ?? throw new ArgumentNullException(nameof(groupAddress));
			_user = user;

			this.ObjectId = member.ObjectId;
			var address = member.Address;
			this.Address = address;
			var userTitle = user?.Title;
			this.Title = !string.IsNullOrWhiteSpace(userTitle) ? userTitle : address;

			_isLoggedOn = member.LoggedOn;
			_canLogOn = member.ACL.HasAccess(TGroupPermission.Logon);
			_canLogOff = member.ACL.HasAccess(TGroupPermission.Logoff);

			member.PropertyChanged += OnMember_PropertyChanged;

			if (user != null && !string.IsNullOrWhiteSpace(address))
			{
				user.PropertyChanged += User_PropertyChanged;

				user.SetMonitorPrefix(_groupAddress);
				user.StartMonitoring();
			}
		}

		/// <summary>
		/// All three user properties feed IsFree, so each raises IsFree. Other names are ignored.
		/// </summary>
		void User_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (sender == null || e == null)
				return;

			var user = _user;
			if (user == null)
				return;

			switch (e.PropertyName)
			{
				case "AggregatedLineState":
					OnPropertyChanged("IsFree");
					break;

				case "PresenceStatus":
					OnPropertyChanged("IsFree");
					break;

				case "IsFree":
					OnPropertyChanged("IsFree");
					break;
			}
		}

		public override ContentItemType ContentType => ContentItemType.GroupMember;

		public bool CanLogOn
		{
			get
			{
				return _canLogOn;
			}
			private set
			{
				if (_canLogOn != value)
				{
					_canLogOn = value;
					OnPropertyChanged("CanLogOn");
				}
			}
		}

		public bool CanLogOff
		{
			get
			{
				return _canLogOff;
			}
			private set
			{
				if (_canLogOff != value)
				{
					_canLogOff = value;
					OnPropertyChanged("CanLogOff");
				}
			}
		}

		public IUser User => _user;

		public string Address { get; }

		public TGroupMember Member => _member;

		public bool IsLoggedOn
		{
			get
			{
				return _isLoggedOn;
			}
			set
			{
				if (_isLoggedOn != value)
				{
					_isLoggedOn = value;
					OnPropertyChanged("IsLoggedOn");
				}
			}
		}

		/// <summary>
		/// False when there is no user, including after Dispose.
		/// </summary>
		public bool IsFree => _user?.IsFree ?? false;

		/// <summary>
		/// After Dispose, _member is null, so late events are dropped. An ACL change re-reads both
		/// permissions, and the setters notify only on a real change.
		/// </summary>
		void OnMember_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var member = _member;
			if (sender == null || e == null || member == null)
				return;
			switch (e.PropertyName)
			{
				case "ObjectId":
					this.ObjectId = member.ObjectId;
					break;

				case "LoggedOn":
					this.IsLoggedOn = member.LoggedOn;
					break;

				case "ACL":
					this.CanLogOn = member.ACL.HasAccess(TGroupPermission.Logon);
					this.CanLogOff = member.ACL.HasAccess(TGroupPermission.Logoff);
					break;
			}

		}

		/// <summary>
		/// The task is not awaited; IsLoggedOn changes only when the member later raises LoggedOn.
		/// </summary>
		public void Logoff()
		{
			if (_member == null) return;
			_member.LogoffAsync().Forget();
		}

		public void Logon()
		{
			if (_member == null) return;
			_member.LogonAsync().Forget();
		}

		public override string ToString() => $"{this.Title}, isLoggedOn: {_isLoggedOn}";

		/// <summary>
		/// Orders by Title, ignoring case under the invariant culture. Any non-GroupMember compares
		/// as equal (0).
		/// </summary>
		public int CompareTo(Object obj)
		{
			if (obj is GroupMember gm)
				return string.Compare(this.Title, gm.Title, System.StringComparison.InvariantCultureIgnoreCase);
			return 0;
		}


		/// <summary>
		/// _disposed becomes true only when disposing is true, so a call with false does not block
		/// a later full cleanup.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (_disposed)
				return;

			if (p_log.IsVerboseEnabled)
				p_log.Verbose($"Dispose({disposing})");

			if (disposing)
			{
				var user = _user;
				_user = null;

				if (user != null)
					user.PropertyChanged -= User_PropertyChanged;

				var member = _member;
				_member = null;

				if (member != null)
				{
					member.PropertyChanged -= OnMember_PropertyChanged;
				}
			}

			_disposed = disposing;
			base.Dispose(disposing);
		}
	}
}
