/*
 * Holds screen geometry in device-independent doubles: a work area, primary screen sizes and
 * virtual screen bounds. Every property setter and SetWorkArea compare the new values with the
 * stored ones and call the single parameterless PropertyChanged callback only on a real change.
 * The callback does not say what changed, so a listener must read back whatever values it needs.
 */
using System.Windows;

namespace ModuleMainWindow.CallWindow2
{
	class ScreenParamaters
	{
		/// <summary>
		/// The work area edges are only written through SetWorkArea; there are no individual
		/// setters.
		/// </summary>
		double _workAreaTop;
		double _workAreaLeft;
		double _workAreaBottom;
		double _workAreaRight;

		double _fullPrimaryScreenWidth;
		double _fullPrimaryScreenHeight;
		double _primaryScreenWidth;
		double _primaryScreenHeight;

		double _virtualScreenWidth;
		double _virtualScreenHeight;
		double _virtualScreenLeft;
		double _virtualScreenTop;

		public double FullPrimaryScreenWidth
		{
			get => _fullPrimaryScreenWidth;
			set
			{
				// Uses exact double equality: any difference, however small, counts as a change
				// and fires the callback.
				if(_fullPrimaryScreenWidth != value)
				{
					_fullPrimaryScreenWidth = value;

					PropertyChanged?.Invoke();
				}
			}
		}

		public double FullPrimaryScreenHeight
		{
			get => _fullPrimaryScreenHeight;
			set
			{
				if(_fullPrimaryScreenHeight != value)
				{
					_fullPrimaryScreenHeight = value;

					PropertyChanged?.Invoke();
				}
			}
		}

		public double PrimaryScreenWidth
		{
			get => _primaryScreenWidth;
			set
			{
				if(_primaryScreenWidth != value)
				{
					_primaryScreenWidth = value;

					PropertyChanged?.Invoke();
				}
			}
		}

		public double PrimaryScreenHeight
		{
			get => _primaryScreenHeight;
			set
			{
				if(_primaryScreenHeight != value)
				{
					_primaryScreenHeight = value;

					PropertyChanged?.Invoke();
				}
			}
		}

		public double VirtualScreenWidth
		{
			get => _virtualScreenWidth;
			set
			{
				if(_virtualScreenWidth != value)
				{
					_virtualScreenWidth = value;

					PropertyChanged?.Invoke();
				}
			}
		}

		public double VirtualScreenHeight
		{
			get => _virtualScreenHeight;
			set
			{
				if(_virtualScreenHeight != value)
				{
					_virtualScreenHeight = value;

					PropertyChanged?.Invoke();
				}
			}
		}

		public double VirtualScreenLeft
		{
			get => _virtualScreenLeft;
			set
			{
				if(_virtualScreenLeft != value)
				{
					_virtualScreenLeft = value;

					PropertyChanged?.Invoke();
				}
			}
		}

		public double VirtualScreenTop
		{
			get => _virtualScreenTop;
			set
			{
				if(_virtualScreenTop != value)
				{
					_virtualScreenTop = value;

					PropertyChanged?.Invoke();
				}
			}
		}

		/// <summary>
		/// Updates all four edges and fires the callback once at most. For example, moving only top
		/// from 0 to 40 sets hasChanges and raises one notification, where separate setters would
		/// have raised up to four.
		/// </summary>
		public void SetWorkArea(double top,
								double left,
								double bottom,
								double right)
		{
			bool hasChanges = false;

			if(_workAreaTop != top)
			{
				_workAreaTop = top;
				hasChanges = true;
			}

			if(_workAreaLeft != left)
			{
				_workAreaLeft = left;
				hasChanges = true;
			}

			if(_workAreaBottom != bottom)
			{
				_workAreaBottom = bottom;
				hasChanges = true;
			}

			if(_workAreaRight != right)
			{
				_workAreaRight = right;
				hasChanges = true;
			}

			if(hasChanges)
			{
				PropertyChanged?.Invoke();
			}
		}

		/// <summary>
		/// A public Action field rather than an event: any holder can assign it, and assigning
		/// replaces the listener already there instead of adding one.
		/// </summary>
		public System.Action PropertyChanged;
	}
}
