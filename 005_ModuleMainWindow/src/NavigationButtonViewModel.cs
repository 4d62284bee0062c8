/*
 * View model for one navigation-bar button: the constructor fixes its type, click command, glyph,
 * font and initial visibility, then reads a user setting that decides whether the given title is
 * shown as text or moved into the tooltip. The remaining properties carry the button's changeable
 * state for binding: title, tooltip, hotkey, ongoing flag and a drop-down menu of items. Choosing
 * a menu item through SelectedMenuItem deselects the previous item, closes the menu and runs the
 * item's own command. ResetInitialVisibility restores the hidden state that was requested at
 * construction.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media;
using JetBrains.Annotations;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow {
    public class NavigationButtonViewModel : BaseViewModel {
        private string _title = "";
        
        [NotNull]
        public ObservableCollection<NavigationButtonMenuItemViewModel> MenuItems { get; } =
            new ObservableCollection<NavigationButtonMenuItemViewModel>();

        private bool _hideTitles;
        private string _tooltip;
        private bool _isOngoing;
        private bool _isHotkeyVisible;
        private string _hotkey;

        [SuppressMessage("ReSharper", "SwitchStatementMissingSomeCases")]
        public NavigationButtonViewModel([NotNull][ItemNotNull] string title, NavigationButtonType buttonType, [NotNull]DelegateCommand<NavigationButtonViewModel> clickCommand,
                                         bool isSelected = false, [CanBeNull] string tooltip = null, bool initiallyHidden = false) {
            // Kept so ResetInitialVisibility can later hide the button again.
            _initiallyHidden = initiallyHidden;
            if (initiallyHidden) {
                Hide();
            } else {
                Show();
            }
            ButtonType = buttonType;
            ClickCommand = clickCommand;
            IsSelected = isSelected;

            // With the setting on, the title text is not shown; it becomes the tooltip instead and
            // any tooltip argument is discarded. Example: title "Contacts", tooltip "x", setting
            // on gives Tooltip "Contacts" and Title "".
            _hideTitles = LanbeNoSettings.GetSetting("Content", "HideButtonTitles", false);
            if (_hideTitles) {
                tooltip = title;
            } else {
                Title = title;
            }
            // Assigned to the field directly, so no change notification is raised during
            // construction.
            _tooltip = tooltip;

            // Types with no case here, such as Hotkeys and Routes, fall to the default glyph.
            Glyph = buttonType switch {
                                          NavigationButtonType.Activities => "A",
                                          NavigationButtonType.CallHistory => "w",
                                          NavigationButtonType.Colleagues => "a",
                                          NavigationButtonType.Contacts => "Y",
                                          NavigationButtonType.Voicemail => "U",
                                          NavigationButtonType.CallRecordings => "2",
                                          NavigationButtonType.Groups => "p",
                                          NavigationButtonType.Logout => "i",
                                          NavigationButtonType.Update => "Q",
                                          NavigationButtonType.Settings => "d",
                                          NavigationButtonType.Help => "f",
                                          NavigationButtonType.PlannedCalls => "\uF737",
                                          _ => "a"
                                      };

            // Every listed type except PlannedCalls uses the same bundled LanbeNo font;
            // PlannedCalls uses the Font Awesome font, matching its distinct glyph above.
            FontFamily = buttonType switch {
                                               NavigationButtonType.Activities => new FontFamily(new Uri("pack://application:,,,/Resources/Fonts/"), "./#LanbeNo"),
                                               NavigationButtonType.CallHistory => new FontFamily(new Uri("pack://application:,,,/Resources/Fonts/"), "./#LanbeNo"),
                                               NavigationButtonType.Colleagues => new FontFamily(new Uri("pack://application:,,,/Resources/Fonts/"), "./#LanbeNo"),
                                               NavigationButtonType.Contacts => new FontFamily(new Uri("pack://application:,,,/Resources/Fonts/"), "./#LanbeNo"),
                                               NavigationButtonType.Hotkeys => new FontFamily(new Uri("pack://application:,,,/Resources/Fonts/"), "./#LanbeNo"),
                                               NavigationButtonType.Voicemail => new FontFamily(new Uri("pack://application:,,,/Resources/Fonts/"), "./#LanbeNo"),
                                               NavigationButtonType.CallRecordings => new FontFamily(new Uri("pack://application:,,,/Resources/Fonts/"), "./#LanbeNo"),
                                               NavigationButtonType.Groups => new FontFamily(new Uri("pack://application:,,,/Resources/Fonts/"), "./#LanbeNo"),
                                               NavigationButtonType.Routes => new FontFamily(new Uri("pack://application:,,,/Resources/Fonts/"), "./#LanbeNo"),
                                               NavigationButtonType.Logout => new FontFamily(new Uri("pack://application:,,,/Resources/Fonts/"), "./#LanbeNo"),
                                               NavigationButtonType.Update => new FontFamily(new Uri("pack://application:,,,/Resources/Fonts/"), "./#LanbeNo"),
                                               NavigationButtonType.Settings => new FontFamily(new Uri("pack://application:,,,/Resources/Fonts/"), "./#LanbeNo"),
                                               NavigationButtonType.Help => new FontFamily(new Uri("pack://application:,,,/Resources/Fonts/"), "./#LanbeNo"),
                                               NavigationButtonType.PlannedCalls => new FontFamily(new Uri("pack://application:,,,/Resources/Fonts/"), "./#Font Awesome 6 Pro Solid"),
                                               _ => new FontFamily(new Uri("pack://application:,,,/Resources/Fonts/"), "./#LanbeNo")
                                           };
        }

        public FontFamily FontFamily { get; set; }

        [CanBeNull]
        public string Tooltip {
            get => _tooltip;
            // Notifies only on a real change under invariant-culture comparison, and also raises
            // HaveTooltip because that value is derived from the same field. A change between null
            // and "" counts as a change.
            set {
                if (!string.Equals(_tooltip, value, StringComparison.InvariantCulture)) {
                    _tooltip = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(HaveTooltip));
                }
            }
        }

        /// <summary>
        /// Null and empty both count as no tooltip.
        /// </summary>
        public bool HaveTooltip => !string.IsNullOrEmpty(_tooltip);

        [NotNull]
        public string Title {
            get => _title;
            // Raises HaveTitle along with Title, since HaveTitle reads this field.
            set {
                if (!string.Equals(_title, value, StringComparison.InvariantCulture)) {
                    _title = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(HaveTitle));
                }
            }
        }

        /// <summary>
        /// Stays false whenever titles are hidden by the setting, even if a title has been
        /// assigned.
        /// </summary>
        public bool HaveTitle => !_hideTitles && !string.IsNullOrEmpty(_title);

        public NavigationButtonType ButtonType { get; }

        [NotNull]
        public DelegateCommand<NavigationButtonViewModel> ClickCommand { get; }
        
        public bool IsOngoing {
            get => _isOngoing;
            set => Set(ref _isOngoing, value);
        }

        [NotNull]
        public string Glyph { get; }

        public bool IsHotkeyVisible {
            // Reports false while no non-blank hotkey is set, whatever value was stored in the
            // flag.
            get => HaveHotkey && _isHotkeyVisible;
            set => Set(ref _isHotkeyVisible, value);
        }

        [CanBeNull]
        public string Hotkey {
            get => _hotkey;
            set => Set(ref _hotkey, value);
        }

        /// <summary>
        /// Whitespace-only hotkeys count as none, unlike the tooltip check, which accepts
        /// whitespace.
        /// </summary>
        public bool HaveHotkey => !string.IsNullOrWhiteSpace(_hotkey);

        private bool _displayMenu;
        private bool _initiallyHidden;
        private NavigationButtonMenuItemViewModel _selectedMenuItem;

        public bool DisplayMenu {
            get => _displayMenu;
            set => Set(ref _displayMenu, value);
        }

        [CanBeNull]
        public NavigationButtonMenuItemViewModel SelectedMenuItem {
            // The getter always returns null; the chosen item is kept only in _selectedMenuItem so
            // the next assignment can clear its IsSelected.
            get => null;
            set {
                var ov = _selectedMenuItem;
                // The previous item is unselected only when a different item, or null, is
                // assigned; reassigning the same item leaves it selected.
                if (!ReferenceEquals(ov, value) && ov != null) {
                    ov.IsSelected = false;
                }

                _selectedMenuItem = value;
                // The menu closes and the item's command runs only when that command's CanExecute
                // allows it for this item; otherwise the item is stored but nothing runs.
                if (value != null && value.ClickCommand.CanExecute(value)) {
                    DisplayMenu = false;
                    value.ClickCommand.Execute(value);
                }

                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Only buttons created hidden are affected; buttons created visible are not shown again by
        /// this call.
        /// </summary>
        public void ResetInitialVisibility() {
            if (_initiallyHidden) {
                IsVisible = false;
            }
        }

        /// <summary>
        /// Example: a selected Help button gives "Help'(IsSelected:'True')". The result is
        /// interned, so equal texts share one string instance.
        /// </summary>
        public override string ToString() => string.Intern($"{ButtonType}'(IsSelected:'{IsSelected}')");
    }
}
