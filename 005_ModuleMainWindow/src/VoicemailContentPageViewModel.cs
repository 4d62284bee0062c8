/*
 * Keeps a newest-first list of voicemail rows in line with the current user's voicemail service. A
 * user change moves the MessagesLoaded subscription from the old user's service to the new one.
 * Each load copies the messages and runs DoLoad on the UI thread, which keeps matching rows,
 * inserts new ones by date and removes the rest.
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
   public class VoicemailContentPageViewModel : ContentPageBaseViewModel<VoicemailViewModel>
   {
      public VoicemailContentPageViewModel(LogWriter log)
         : base(log)
      {
         NoContentViewModel.Title = Resources.NoRegisteredVoicemail;
         Client.CurrentUserInstanceChanged += Client_CurrentUserInstanceChanged;
      }

      private void Client_CurrentUserInstanceChanged(object sender, UserInstanceChangedEventArgs e)
      {
         if (e.OldInstance != null)
         {
            e.OldInstance.VoicemailService.MessagesLoaded -= OnMessagesLoaded;
         }

         if (e.NewInstance != null)
         {
            e.NewInstance.VoicemailService.MessagesLoaded += OnMessagesLoaded;
         }
      }

      private void OnMessagesLoaded(object sender, EventArgs e)
      {
         if (p_log.IsVerboseEnabled)
         {
            p_log.Verbose("Messages Loaded.");
         }

         // With no current user, or a user without a voicemail service, the event is ignored and
         // the rows stay as they are.
         var voicemailService = Client.CurrentUser?.VoicemailService;

         if (voicemailService == null)
         {
            return;
         }

         // The copy lets the later UI-thread pass work on a fixed list.
         var items = new List<IVoicemail>(voicemailService.Messages);
         LanbeNoObject.RunOnUiThread(DoLoad, items);
      }

      private void DoLoad(List<IVoicemail> itemsToLoad)
      {
         //Set all to current calls to stale
         foreach (var viewModel in Content)
         {
            viewModel.IsStale = true;
         }

         //Updated the items that already exist within the view and add new items in the right place
         foreach (var item in itemsToLoad)
         {
            VoicemailViewModel existingVoicemail = null;
            // There is no break, so if several rows share the ObjectId, the last one is un-staled.
            foreach (var viewModel in Content)
            {
               if (item.ObjectId == viewModel.ObjectId)
               {
                  existingVoicemail = viewModel;
               }
            }

            if (existingVoicemail != null)
            {
               existingVoicemail.IsStale = false;
            }
            else
            {
               // The cast requires the concrete LanbeNo.Ui.Services.Voicemail type. Any other
               // IVoicemail implementation throws InvalidCastException.
               var voicemail = new VoicemailViewModel((LanbeNo.Ui.Services.Voicemail)item, "U", "U", "c");

               //Find the position to insert the call in
               var index = 0;
               // The row is inserted before the first row that is not newer. For example, rows at
               // 12:00, 11:00 and 10:00 and a new 11:00 message give index 1, ahead of the
               // existing 11:00 row.
               foreach (var viewModel in Content)
               {
                  if (DateTime.Compare(viewModel.DateCreated, voicemail.DateCreated) <= 0)
                  {
                     break;
                  }

                  index++;
               }

               Content.Insert(index, voicemail);
            }
         }

         //Remove the calls that are not in the new list
         var itemsToRemove = new List<VoicemailViewModel>(Content.Count);
         foreach (var viewModel in Content)
         {
            if (viewModel.IsStale)
            {
               itemsToRemove.Add(viewModel);
            }
         }

         if (itemsToRemove.Any())
         {
            // Stale rows are collected first and removed afterwards, because removing them inside
            // the loop over Content would change the collection being enumerated.
            foreach (var viewModel in itemsToRemove)
            {
               Content.Remove(viewModel);
            }
         }

         OnPropertyChanged(nameof(IsEmpty));
      }
   }
}
