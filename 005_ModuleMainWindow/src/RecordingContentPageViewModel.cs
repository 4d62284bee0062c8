/*
 * Mirrors the current user's call recordings as rows sorted newest first. A user change moves the
 * MessagesLoaded subscription from the old user's recording service to the new one. Each load
 * copies the service's list and runs DoLoad on the UI thread. DoLoad marks every row stale, clears
 * the mark on rows whose ObjectId is still present, inserts new rows by DateCreated and removes
 * the rows that stay stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welnolin;
using ModuleMainWindow.Voicemail;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Properties;
using static ModuleMainWindow.ModuleMainWindowModule;

namespace ModuleMainWindow
{
   public class RecordingContentPageViewModel : ContentPageBaseViewModel<CallRecordingViewModel>
   {
      public RecordingContentPageViewModel(LogWriter log)
         : base(log)
      {
         NoContentViewModel.Title = Resources.NoRegisteredCallRecordings;
         Client.CurrentUserInstanceChanged += Client_CurrentUserInstanceChanged;
      }

      private void Client_CurrentUserInstanceChanged(object sender, UserInstanceChangedEventArgs e)
      {
         // Only the current user's recording service can trigger a reload.
         if (e.OldInstance != null)
         {
            e.OldInstance.CallRecordingService.MessagesLoaded -= OnCallRecordingLoaded;
         }

         if (e.NewInstance != null)
         {
            e.NewInstance.CallRecordingService.MessagesLoaded += OnCallRecordingLoaded;
         }
      }

      private void OnCallRecordingLoaded(object sender, EventArgs e)
      {
         if (p_log.IsVerboseEnabled)
         {
            p_log.Verbose("Callrecording Loaded.");
         }

         var callRecordingService = Client?.CurrentUser.CallRecordingService;

         // A null service is not skipped. The handler throws InvalidOperationException, which
         // propagates to whoever raised MessagesLoaded.
         if (callRecordingService == null)
         {
            throw new InvalidOperationException("ClientService failed provide a BuddyService");
         }

         // The snapshot keeps the UI-thread pass independent of later changes to the service's
         // list.
         var items = new List<ICallRecording>(callRecordingService.CallRecordings);
         LanbeNoObject.RunOnUiThread(DoLoad, items);
      }

      private void DoLoad(List<ICallRecording> itemsToLoad)
      {
         //Set all current recordings to stale
         foreach (var viewModel in Content)
         {
            viewModel.IsStale = true;
         }

         //Update the items that already exist within the view and add new items in the right place
         foreach (var item in itemsToLoad)
         {
            CallRecordingViewModel existingRecording = null;
            // There is no break, so among rows with the same ObjectId the last one is un-staled.
            foreach (var viewModel in Content)
            {
               if (item.ObjectId == viewModel.ObjectId)
               {
                  existingRecording = viewModel;
               }
            }

            if (existingRecording != null)
            {
               existingRecording.IsStale = false;
            }
            else
            {
               // The cast requires each item to be the concrete LanbeNo.Ui.Services.CallRecording
               // type. Any other ICallRecording implementation throws InvalidCastException
               // part-way through the pass.
               var recording = new CallRecordingViewModel((LanbeNo.Ui.Services.CallRecording)item);

               //Find the position to insert the recording in
               var index = 0;
               // The row is placed before the first row whose DateCreated is not later than its
               // own. For example, rows at 10:00, 9:00 and 8:00 and a new 9:00 recording stop at
               // the existing 9:00 row, giving index 1.
               foreach (var viewModel in Content)
               {
                  if (DateTime.Compare(viewModel.DateCreated, recording.DateCreated) <= 0)
                  {
                     break;
                  }

                  index++;
               }

               Content.Insert(index, recording);
            }
         }

         //Remove the recordings that are not in the new list
         var itemsToRemove = new List<CallRecordingViewModel>(Content.Count);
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
               // Stale rows are matched again by ObjectId rather than by reference, and only the
               // first match is removed for each stale row. Null rows and null ObjectIds never
               // match, so a stale row whose ObjectId is null remains.
               for (var i = 0; i < Content.Count; i++)
               {
                  var existing = Content[i];
                  if (existing != null && existing.ObjectId != null && existing.ObjectId == viewModel.ObjectId)
                  {
                     Content.RemoveAt(i);
                     break;
                  }
               }
            }
         }

         // IsEmpty is raised once after all inserts and removals so bindings re-read it.
         OnPropertyChanged(nameof(IsEmpty));
      }
   }
}
