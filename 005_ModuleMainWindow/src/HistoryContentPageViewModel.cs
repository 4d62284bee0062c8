/*
 * Keeps a newest-first list of call-history rows in step with the current user's call history
 * service. Each user change moves the HistoryLoaded subscription from the old user's service to
 * the new one. On each load the handler copies the service's list and passes it to DoLoad on the
 * UI thread. DoLoad reuses rows by ObjectId, inserts new rows by creation time and drops rows that
 * are no longer present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welnolin;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Properties;
using static ModuleMainWindow.ModuleMainWindowModule;

namespace ModuleMainWindow
{
   public class HistoryContentPageViewModel : ContentPageBaseViewModel<HistoryViewModel>
   {
      public HistoryContentPageViewModel(LogWriter log)
         : base(log)
      {
         NoContentViewModel.Title = Resources.NoRegisteredCallHistory;
         Client.CurrentUserInstanceChanged += Client_CurrentUserInstanceChanged;
      }

      private void Client_CurrentUserInstanceChanged(object sender, UserInstanceChangedEventArgs e)
      {
         // The old user's service is unsubscribed, so its later loads no longer reach
         // OnHistoryLoaded.
         if (e.OldInstance != null)
         {
            e.OldInstance.CallHistoryService.HistoryLoaded -= OnHistoryLoaded;
         }

         if (e.NewInstance != null)
         {
            e.NewInstance.CallHistoryService.HistoryLoaded += OnHistoryLoaded;
         }
      }

      private void OnHistoryLoaded(object sender, EventArgs e)
      {
         // The list is read from Client.CurrentUser, not from sender. A null service ends the
         // handler and leaves the rows untouched.
         var callHistoryService = Client.CurrentUser.CallHistoryService;

         if (callHistoryService == null)
         {
            return;
         }

         if (p_log.IsVerboseEnabled)
         {
            p_log.Verbose("History Loaded.");
         }

         // The copy gives DoLoad a snapshot, so later changes to the service's collection cannot
         // alter the pass queued for the UI thread.
         var items = new List<ICallHistory>(callHistoryService.History);
         LanbeNoObject.RunOnUiThread(DoLoad, items);
      }

      private void DoLoad(List<ICallHistory> itemsToLoad)
      {
         if (p_log.IsVerboseEnabled)
         {
            p_log.Verbose($@"Loading {itemsToLoad.Count} history items");
         }

         // Set all to current calls to stale
         foreach (var viewModel in Content)
         {
            viewModel.IsStale = true;
         }

         // One writer is fetched per load and shared by every row created in this pass.
         var log = Platform.Current.GetLogWriter("ContentService");

         //Updated the items that already exist within the view and add new items in the right place
         foreach (var item in itemsToLoad)
         {
            HistoryViewModel existingCallHistory = null;
            // There is no break, so when several rows share the ObjectId, the last one is
            // un-staled. Each item scans every row.
            foreach (var viewModel in Content)
            {
               if (item.ObjectId == viewModel.ObjectId)
               {
                  existingCallHistory = viewModel;
               }
            }

            if (existingCallHistory != null)
            {
               existingCallHistory.IsStale = false;
            }
            else
            {
               var callHistory = new HistoryViewModel(item, log);

               //Find the position to insert the call in
               var index = 0;
               // The new row goes before the first row whose time is not later than its own. For
               // example, rows at 10:00, 9:00 and 8:00 and a new 9:30 item stop at 9:00, giving
               // index 1. An item older than every row gets index 3, the end. A tie goes ahead of
               // the existing row.
               foreach (var viewModel in Content)
               {
                  if (DateTime.Compare(viewModel.DateTimeCreatedUtc, callHistory.DateTimeCreatedUtc) <= 0)
                  {
                     break;
                  }

                  index++;
               }

               Content.Insert(index, callHistory);
            }
         }

         //Remove the calls that are not in the new list
         var itemsToRemove = new List<HistoryViewModel>(Content.Count);
         foreach (var viewModel in Content)
         {
            if (viewModel.IsStale)
            {
               itemsToRemove.Add(viewModel);
            }
         }

         if (itemsToRemove.Any())
         {
            foreach (var viewModel in itemsToRemove)
            {
               Content.Remove(viewModel);
            }
         }

         // Content was changed directly, so IsEmpty is announced here for bindings to re-read it.
         OnPropertyChanged(nameof(IsEmpty));

         if (p_log.IsVerboseEnabled)
         {
            p_log.Verbose($@"Done loading {itemsToLoad.Count} history items");
         }
      }
   }
}
