/*
 * Keeps a bindable list of planned-call view models in step with the planned calls service.
 * Activation starts an asynchronous load, and the service's CallsLoaded event then rebuilds the
 * list on the UI thread. The rebuild reuses existing view models whose ObjectId matches a call,
 * creates new ones for the rest, and detaches those no longer present. A view model that reports
 * IsRemoved is dropped on the UI thread, which triggers another rebuild.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

using Welnolin;

using ModuleMainWindow.CommonViews;

using Prism.Commands;
using Prism.Mvvm;

using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
  public class PlannedCallsContentListViewModel: BaseViewModel
  {
    private readonly LogWriter                           _log;
    private readonly IPlannedCallsService                _service;
    private IViewModel                                   _selectedItem;

    public ObservableCollection<PlannedCallViewModel> PlannedCalls              { get; } = new ObservableCollection<PlannedCallViewModel>();

    public PlannedCallsContentListViewModel()
    {
      _log               = Platform.Current.GetLogWriter("Ui");
      NoContentViewModel = new MissingContentItemViewModel(LanbeNo.Ui.Infrastructure.Properties.Resources.NoRegisteredPlannedCalls);
      _service           = ModuleMainWindowModule.Client.PlannedCallsService;
      // Results reach the list only through this event, so PlannedCalls stays empty until the
      // service raises it.
      _service.CallsLoaded  += OnPlannedCallsService_CallsLoaded;
      ReturnKeyCommand   = new DelegateCommand<object>(OnReturnKey, CanExecuteReturnKey);
      SpaceKeyCommand    = new DelegateCommand<object>(OnSpaceKey,  CanExecuteSpaceKey);
    }


    public IViewModel SelectedItem
    {
      get => _selectedItem;
      set
      {
        // Set reports true only on an actual change, so command availability is re-queried only
        // when the selection really moves.
        if (Set(ref _selectedItem, value))
        {
          ReturnKeyCommand.RaiseCanExecuteChanged();
          SpaceKeyCommand.RaiseCanExecuteChanged();
        }
      }
    }

    public DelegateCommand<object>       ReturnKeyCommand      { get; }
    public DelegateCommand<object>       SpaceKeyCommand      { get; }

    protected bool CanExecuteReturnKey(object arg) => (SelectedItem != null);

    protected void OnReturnKey(object obj)
    {
      var item = SelectedItem;
    }

    private bool CanExecuteSpaceKey(object arg) => false;

    private void OnSpaceKey(object obj)
    {
    }

    private void OnPlannedCallsService_CallsLoaded(object sender, EventArgs e)
    {
      // The event may arrive off the UI thread, and the bound ObservableCollection must only be
      // changed on it.
      LanbeNo.Ui.Infrastructure.LanbeNoObject.RunOnUiThread(LoadViewModels, nameof(OnPlannedCallsService_CallsLoaded));
    }

    public            bool                             IsEmpty                          { get => !PlannedCalls.Any();                                          }
    public            bool                             HaveItems                        { get =>  PlannedCalls.Any();                                          }
    public            int                              CallCount                        { get => PlannedCalls.Count;                                           }
    public            MissingContentItemViewModel      NoContentViewModel               { get; }

    protected override void OnActivated()
    {
      _service.LoadAsync().Forget();
    }

    internal void LoadViewModels()
    {
      var stopwatch = new Stopwatch();
      stopwatch.Start();
      var calls = _service.PlannedCalls;
      var log = Platform.Current.GetLogWriter("Ui");
      // The list is snapshotted before clearing so that existing view models can be matched and
      // reused instead of recreated.
      var tobeClearedViewModels = PlannedCalls.ToArray();
      PlannedCalls.Clear();
      foreach (var actViewModel in tobeClearedViewModels)
      {
        // Everything starts stale and matches are un-marked below, so afterwards only view models
        // absent from the new calls stay stale. For example, old A,B with new B,C reuses B,
        // creates C, and leaves A stale.
        actViewModel.IsStale = true;
      }

      foreach (var call in calls)
      {
        // Matching is a linear, case-insensitive ObjectId search, so "ab" matches "AB" and the
        // first match wins.
        var viewModel = Find(tobeClearedViewModels, call);
        if (viewModel == null)
        {
          viewModel = new PlannedCallViewModel(call, log);
          viewModel.PropertyChanged += ViewModel_PropertyChanged;
        }
        else
        {
          viewModel.IsStale = false;
        }

        PlannedCalls.Add(viewModel);
      }

      // These properties are computed from the collection and raise no change notification of
      // their own.
      NotifyPlannedCallsChanged();
      stopwatch.Stop();
      // Only stale view models lose the handler, so reused ones keep reporting removal.
      foreach (var tobeClearedViewModel in tobeClearedViewModels)
      {
        if (tobeClearedViewModel.IsStale)
        {
          tobeClearedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }
      }
    }

    void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if ((sender == null) || (e == null))
      {
        return;
      }

      var viewModel = sender as PlannedCallViewModel;
      if (viewModel == null)
      {
        return;
      }

      // IsRemoved is the only property that is acted on; all other changes are ignored here.
      if (e.PropertyName == nameof(IPlannedCallViewModel.IsRemoved))
      {
        LanbeNoObject.RunOnUiThread(Remove, viewModel, nameof(ViewModel_PropertyChanged));
        return;
      }
    }

    private PlannedCallViewModel Find(IEnumerable<PlannedCallViewModel> viewModels, IPlannedCall target)
    {
      foreach (var viewModel in viewModels)
      {
        if (string.Equals(target.ObjectId, viewModel.ObjectId, StringComparison.InvariantCultureIgnoreCase))
        {
          return viewModel;
        }
      }
      return null;
    }

    private void Remove(PlannedCallViewModel target)
    {
      // Asserts the UI thread, because the collection below is view-bound.
      LanbeNo.Ui.Infrastructure.LanbeNoObject.EnsureIsCalledFromUiThread(true, nameof(Remove));
      PlannedCalls.Remove(target);

      // The rebuild takes the service's current calls, so the final contents follow the service
      // and not only this removal.
      LoadViewModels();
    }

    private void NotifyPlannedCallsChanged()
    {
      OnPropertyChanged(nameof(IsEmpty));
      OnPropertyChanged(nameof(HaveItems));
      OnPropertyChanged(nameof(CallCount));
    }
  }
}
