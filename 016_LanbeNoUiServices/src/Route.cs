/*
 * Wraps a telephony route data object as a UI content item, copying its name and active flag at
 * construction and then keeping Title and Activated in step by handling the object's
 * PropertyChanged events through RunOnUiThread. Activation goes through ActivateAsync, which asks
 * the data object to activate and records whether it succeeded. Dispose unsubscribes and drops the
 * data object, after which ActivateAsync returns false unless the route was already active.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects.Classes;

namespace LanbeNo.Ui.Services
{
	public class Route : ContentItemBase, Infrastructure.IRoute
	{
		public Route(TelephonyRouteDataObject routeDataObject)
			: base(Welnolin.Platform.Current.GetLogWriter("ContentService")["Routes"])
		{
			_routeDataObject = routeDataObject;

			ObjectId = _routeDataObject.ObjectId;
			Title = routeDataObject.CommonName;
			_activated = routeDataObject.Active;
			_activationDescription = _activated ? Infrastructure.Properties.Resources.RouteObjectActivated : Infrastructure.Properties.Resources.RouteObjectNotActivated;

			_routeDataObject.PropertyChanged += OnRouteDataObjectPropertyChangedEvent;
		}

		public override Infrastructure.ContentItemType ContentType { get { return Infrastructure.ContentItemType.Route; } }

		public TelephonyRouteDataObject RouteDataObject { get { return _routeDataObject; } }

		public bool Activated
		{
			get { return _activated; }
			set
			{
				// The description is refreshed only when SetValue reports the flag was set,
				// keeping the two in step.
				if (SetValue(ref _activated, value, "Activated"))
					ActivationDescription = value ? Infrastructure.Properties.Resources.RouteObjectActivated : Infrastructure.Properties.Resources.RouteObjectNotActivated;
			}
		}

		public string ActivationDescription
		{
			get { return _activationDescription; }
			private set { SetValue(ref _activationDescription, value, "ActivationDescription"); }
		}

		public override void OnDoubleClick()
		{
			// Fire-and-forget: the double click does not wait for, or look at, the activation
			// result.
			ActivateAsync().Forget();
		}

		public async Task<bool> ActivateAsync()
		{
			// An already active route succeeds without calling the data object.
			if (_activated)
				return true;

			if (_routeDataObject != null)
			{
				// Resuming on the captured context means the Activated setter runs back on the
				// caller's context.
				var result = await _routeDataObject.ActivateAsync().ConfigureAwait(continueOnCapturedContext: true);
				Activated = result.Code == ErrorCode.Ok;
				return result.Code == ErrorCode.Ok;
			}

			return false;
		}

		private void OnRouteDataObjectPropertyChangedEvent(object sender, PropertyChangedEventArgs e)
		{
			if (p_log.IsVerboseEnabled)
				p_log.Verbose("OnRouteDataObjectPropertyChanged('" + e.PropertyName + "') in '" + Title + "'.");

			// Logging happens on the raising thread; the property update itself is passed to
			// RunOnUiThread.
			RunOnUiThread(OnRouteDataObjectPropertyChangedEventHandler, sender, e, "OnRouteDataObjectPropertyChangedEvent");
		}

		private void OnRouteDataObjectPropertyChangedEventHandler(object sender, PropertyChangedEventArgs e)
		{
			// Changes to any other property are ignored.
			switch (e.PropertyName)
			{
				case "CommonName":
					Title = _routeDataObject.CommonName;
					break;
				case "Active":
					Activated = _routeDataObject.Active;
					break;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (_disposed)
				return;

			if (disposing)
			{
				if (_routeDataObject != null)
					_routeDataObject.PropertyChanged -= OnRouteDataObjectPropertyChangedEvent;
				_routeDataObject = null;
			}

			// Only a disposing call marks the item disposed, so a later Dispose(true) still
			// unsubscribes.
			_disposed = disposing;
			base.Dispose(disposing);
		}

		private bool _activated;
		private string _activationDescription;
		private bool _disposed;
		private TelephonyRouteDataObject _routeDataObject;
	}
}
