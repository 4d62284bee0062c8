using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Schema.Softphone;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Welnolin.LanbeNo.Softphone
{
	/// <summary>
	/// Represents a telephony line.
	/// </summary>
	/// <remarks>
	/// The purpose of phone line objects is to provide context representing
	/// how and where SP calls are placed in the context of a physical or
	/// logical phone line. The softphone application should make a default
	/// line available that represents the current operational context
	/// (desktop, mobile device, browser) while also providing simple access
	/// to SP calls.
	/// </remarks>
	public sealed class SPLine
		: WPObject<SPPermission>
	{
		#region Constants

		/// <summary>
		/// The name that identifies the object
		/// </summary>
		public const string NAME = "SPLine";

		#endregion

		#region Fields

		private string m_activeCallProfileId;
		private string m_name;
		private SPLineState m_state;
		private string m_stateLocalizedString;

		#endregion

		#region Properties

		/// <summary>
		/// Gets the call profile ID associated with the active call.
		/// </summary>
		public string ActiveCallProfileId
		{
			get => m_activeCallProfileId;
			internal set => SetPropertyEquatable(ref m_activeCallProfileId, value);
		}

		/// <summary>
		/// Gets the list of currently available softphone features.
		/// </summary>
		public IReadOnlyList<SPFeature> AvailableFeatures => this.Softphone.GetAvailableFeatures();

		/// <summary>
		/// Gets the list of currently enabled softphone features.
		/// </summary>
		public IReadOnlyList<SPFeature> Features => this.Softphone.GetFeatures();

		/// <summary>
		/// Gets the name of the current line.
		/// </summary>
		public string Name
		{
			get => m_name;
			internal set => SetPropertyEquatable(ref m_name, value);
		}

		/// <summary>
		/// Gets the LanbeNo object type name.
		/// </summary>
		public override string ObjectType => NAME;

		/// <summary>
		/// Gets the primary call on this line.
		/// </summary>
		public SPCall PrimaryCall => GetChild<SPCall>(p => p.ActiveCallPartyCount > 0);

		/// <summary>
		/// Gets the softphone component that created this object, if
		/// available.
		/// </summary>
		internal SPSoftphone Softphone => GetParent<SPSoftphone>();

		/// <summary>
		/// Gets the state of the line.
		/// </summary>
		public SPLineState State
		{
			get => m_state;
			internal set
			{
				// Unlike the other setters, this one assigns the field and raises the change
				// directly. It raises only when the value actually differs.
				if (m_state == value) return;

				m_state = value;
				InvokePropertyChanged(nameof(State));
			}
		}

		/// <summary>
		/// Gets a localized <see cref="string"/> describing the current state.
		/// </summary>
		public string StateLocalizedString
		{
			get => m_stateLocalizedString;
			internal set => SetPropertyEquatable(ref m_stateLocalizedString, value);
		}

		#endregion

		#region Constructor & Finalizer

		internal SPLine(LogWriter log, WPContext cx)
			: base(log, cx)
		{
			// This constructor and the base constructor are internal, which
			// means that no external code is able to directly instantiate the
			// object. Therefore all instances are created internally in
			// response to command calls (like system or disptacher objects)
			// or in response to events (like SPLine objects).
		}

		#endregion

		#region Available Async Methods

		/// <summary>
		/// Attempts to remove the specified feature from the line.
		/// </summary>
		/// <param name="feature">The feature to disable.</param>
		/// <returns>Result of the disable feature operation.</returns>
		public async Task<WPResult> DisableFeatureAsync(SPFeature feature)
		{
			if (p_Log.IsVerboseEnabled) p_Log.Verbose($"DisableFeatureAsync({feature})");

			var softphone = this.Softphone;
			// A line that has been detached from its softphone returns UnexpectedCondition instead
			// of throwing.
			if (softphone == null) return new Result(ErrorCode.UnexpectedCondition, "Softphone component is missing");

			return await softphone.RemoveFeature(feature).SuppressContextFlow();
		}

		/// <summary>
		/// Attempts to add the specified feature to the line.
		/// </summary>
		/// <param name="feature">The feature to enable.</param>
		/// <returns>Result of the enable feature operation.</returns>
		public async Task<WPResult> EnableFeatureAsync(SPFeature feature)
		{
			if (p_Log.IsVerboseEnabled) p_Log.Verbose($"EnableFeatureAsync({feature})");

			var softphone = this.Softphone;
			if (softphone == null) return new Result(ErrorCode.UnexpectedCondition, "Softphone component is missing");

			return await softphone.AddFeature(feature).SuppressContextFlow();
		}

		/// <summary>
		/// Gets a value indicating whether the current softphone can activate
		/// the specified feature.
		/// </summary>
		/// <param name="feature">The feature to check.</param>
		/// <returns>true if the specified features is available; otherwise
		/// false.</returns>
		public bool FeatureIsAvailable(SPFeature feature)
		{
			var softphone = this.Softphone;
			// Reports false when no softphone parent exists, so it can be called safely on a
			// detached line.
			return softphone != null ? softphone.HasFeature(feature) : false;
		}

		/// <summary>
		/// Gets a value indicating whether the current line has the specified
		/// feature enabled.
		/// </summary>
		/// <param name="feature">The feature to check.</param>
		/// <returns>true if the specified features is enabled; otherwise
		/// false.</returns>
		public bool FeatureIsEnabled(SPFeature feature)
		{
			var softphone = this.Softphone;
			// Reports false when no softphone parent exists, same as FeatureIsAvailable.
			return softphone != null ? softphone.IsEnabled(feature) : false;
		}

		/// <summary>
		/// Attempts to make a call through the current line to the specified
		/// destination.
		/// </summary>
		/// <param name="destinationUri">URI representing the call target.</param>
		/// <param name="options">Call options.</param>
		/// <returns>Result from the make call operation.</returns>
		/// <exception cref="ArgumentNullException">Thrown when the specified
		/// <paramref name="destinationUri"/> is null.</exception>
		public async Task<WPResult> MakeCallAsync(Uri destinationUri, MakeCallOptions options = null)
		{
			Constraints.NotNull(destinationUri, "destinationUri");

			if (!destinationUri.IsDialableUri()) return new WPResult(ErrorCode.BadInput, "non-dialable URI");

			// The target is null here, unlike SPCallParty.MakeCallAsync, so the request is sent on
			// behalf of the line itself rather than an existing party.
			var cmd = MakeCallOptions.CreateRequest(destinationUri, options, null);
			var response = await Context.Connection.SendAsync<SPMakeCallResponse>(this, cmd).SuppressContextFlow();
			return response.Result;
		}

		/// <summary>
		/// Attempts to alter the call profile ID associated with the active
		/// call.
		/// </summary>
		/// <param name="id">Call profile identifier.</param>
		/// <returns>Result of set operation.</returns>
		public Task<WPResult> SetActiveCallProfileIdAsync(string id)
		{
			if (p_Log.IsVerboseEnabled) p_Log.Verbose("SetActiveCallProfileId(" + id + ")");

			// The local property is not changed here. It changes only when the server reports the
			// new value back.
			return SetPropertyRemoteAsync(nameof(ActiveCallProfileId), id);
		}

		#endregion

		#region Other Methods

		/// <summary>
		/// Forwards softphone-level changes, such as the feature lists, so that bindings on the
		/// line refresh. The change is raised immediately rather than through the normal
		/// notification path.
		/// </summary>
		internal void SoftphonePropertyChanged(string propertyName) => InvokePropertyChangedImmediate(propertyName);

		#endregion
	}
}
