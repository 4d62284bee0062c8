/*
 * Presents an identity confirmed by electronic ID: its name, its SSN and a tooltip built from
 * both. For each of name and SSN that the identity has, the constructor adds a context-menu item
 * whose command parameter is the text to copy. Both copy commands share OnCopyToClipboard, which
 * copies that parameter to the clipboard and logs any failure. HasContextMenu is true when at
 * least one item was added.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

using Welnolin;
using Welnolin.LanbeNo.Security;

using LanbeNo.Ui.Infrastructure;

using Prism.Commands;

namespace ModuleMainWindow.CallWindow2
{
	public class VerifiedIdentityViewModel : BaseViewModel
	{
		private EIDIdentity _eIDIdentity;

		public ObservableCollection<ContextMenuItemViewModel<object>> ContextMenuItems { get; }
																		= new ObservableCollection<ContextMenuItemViewModel<object>>();

		/// <summary>
		/// Identity must not be null: HaveName is read without a check. Name and SSN fields stay
		/// null when the identity lacks them.
		/// </summary>
		public VerifiedIdentityViewModel(EIDIdentity identity)
		{
			_eIDIdentity = identity;

			// Both commands use the same handlers; only the command parameter given to each menu
			// item decides what gets copied.
			CopyNameToClipboardCommand = new DelegateCommand<object>(OnCopyToClipboard, CanCopyToClipboard);

			CopySSNToClipboardCommand = new DelegateCommand<object>(OnCopyToClipboard, CanCopyToClipboard);

			if(identity.HaveName)
			{
				_verifiedName = identity.Name;

				var copyNameMenuItemIcon    = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Create];
				var copyNameMenuItemText    = LanbeNo.Ui.Infrastructure.Properties.Resources.Copy + " \"" + _verifiedName + "\"";
				// The item text quotes the value, e.g. Copy "Anna" when the resource reads Copy,
				// and the same value is the command parameter.
				var viewModelCopyName       = new ContextMenuItemViewModel<object>(copyNameMenuItemIcon, copyNameMenuItemText, CopyNameToClipboardCommand, _verifiedName);

				ContextMenuItems.Add(viewModelCopyName);
			}

			if(identity.HaveSSN)
			{
				_verifiedSSN = identity.SSN;

				var copySSNMenuItemIcon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Create];
				var copySSNMenuItemText = LanbeNo.Ui.Infrastructure.Properties.Resources.Copy + " \"" + _verifiedSSN + "\"";
				var viewModelCopySSN    = new ContextMenuItemViewModel<object>(copySSNMenuItemIcon, copySSNMenuItemText, CopySSNToClipboardCommand, identity.SSN);

				ContextMenuItems.Add(viewModelCopySSN);
			}

			//NOTE: Supports display of "\r\n" as newline:
			_tooltip = string.Format(LanbeNo.Ui.Infrastructure.Properties.Resources.VerifiedIdentityTooltip, _verifiedName, _verifiedSSN).Replace(@"\r\n", "\r\n");
		}

		private bool CanCopyToClipboard(object arg)
		{
			return true;
		}

		private void OnCopyToClipboard(object obj)
		{
			if(obj is null)
				return;

			try
			{
				// A parameter that is not a string throws InvalidCastException here and is logged
				// by the catch below instead of reaching the UI.
				string objectAsString = (string)obj;

				if(string.IsNullOrEmpty(objectAsString))
					return;

				// Clipboard.SetText can throw when another process holds the clipboard; that case
				// is also logged.
				System.Windows.Clipboard.SetText(objectAsString);
			}
			catch(Exception e)
			{
				Platform.Current.GetLogWriter("UI").Error("Error when copying to clipboard", e);
			}
		}

		public bool HasContextMenu    => ContextMenuItems.Any();

		public DelegateCommand<object> CopyNameToClipboardCommand     { get; }

		public DelegateCommand<object> CopySSNToClipboardCommand      { get; }

		public string VerifiedName
		{
			get => _verifiedName;
			set => Set(ref _verifiedName, value);
		}

		public string VerifiedSSN
		{
			get => _verifiedSSN;
			set => Set(ref _verifiedSSN, value);
		}

		/// <summary>
		/// The getter returns true whatever is stored; the setter writes _isVerified through Set.
		/// </summary>
		public bool IsVerified
		{
			get => true;
			set => Set(ref _isVerified, value);
		}

		public string Tooltip
		{
			get => _tooltip;

			// Uses ordinal-insensitive invariant comparison; a real change also notifies
			// HaveTooltip because it depends on the same field.
			private set
			{
				if(0 != string.Compare(_tooltip, value, StringComparison.InvariantCulture))
				{
					_tooltip = value;

					OnPropertyChanged(nameof(Tooltip));
					OnPropertyChanged(nameof(HaveTooltip));
				}
			}
		}

		/// <summary>
		/// Whitespace-only text counts as no tooltip.
		/// </summary>
		public bool HaveTooltip => !string.IsNullOrWhiteSpace(_tooltip);

		private bool   _isVerified;
		private string _verifiedName;
		private string _verifiedSSN;
		private string _tooltip;

	}
}
