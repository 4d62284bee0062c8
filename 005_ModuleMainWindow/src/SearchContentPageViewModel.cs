/*
 * Shows the content service's latest search result as one flat list of rows, optionally led by a
 * row for dialling the searched number. Each change event from the content service feeds
 * LoadContent, which flattens the result's categories. LoadContent hands them, with the dial
 * target and filter flag, to DoLoadContent on the UI thread. DoLoadContent marks all rows stale
 * and lets GetContentViewModels reuse stale rows by ObjectId or build new ones. It then disposes
 * the rows left stale and rebuilds Content in the new order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using Welnolin;
using Unity;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Properties;
using static ModuleMainWindow.ModuleMainWindowModule;

namespace ModuleMainWindow
{
   public class SearchContentPageViewModel : ContentPageBaseViewModel<ContentItemBaseViewModel>
   {
      private readonly IContentService _contentService;
      /// <summary>
      /// Counts DoLoadContent calls since construction and is only written into the verbose log.
      /// </summary>
      private int _counter;

      public SearchContentPageViewModel(LogWriter log)
         : base(log)
      {
         _contentService = Client.ContentService;
         _contentService.OnContentChanged += OnContentService_Changed;
         NoContentViewModel.Title = Resources.NoSearchResult;
         FocusSearchFilterCommand = new DelegateCommand<object>(OnFocusSearchFilter);
      }

      public DelegateCommand<object> FocusSearchFilterCommand { get; }

      private void OnFocusSearchFilter(object obj)
      {
         // The header view model is resolved from the container on every execution. A null result
         // throws instead of being ignored.
         var headerViewModel = Container.Resolve<IHeaderViewModel>()
            ?? throw new InvalidOperationException("Was unable to resolve HeaderViewModel");
         headerViewModel.FocusSearchFilter();
      }

      private void OnContentService_Changed(object sender, FilteredContentChangedEventArgs e)
      {
         // An event without a sender or arguments is dropped, and the current rows stay as they
         // are.
         if (sender == null || e == null)
         {
            return;
         }

         LoadContent(e.HasFilter, e.Content);
      }

      private void LoadContent(bool hasFilter, ContentSearchResult searchResult = null)
      {
         // The category order fixes the row order: shortcodes, buddies, groups, users, contacts,
         // then telephony groups. Null or empty categories add nothing. A null result gives no
         // items and no dial target, so the page is cleared.
         var items = new List<IContentSearch>();

         if (searchResult != null)
         {
            if (searchResult.Shortcodes?.Any() == true)
            {
               items.AddRange(searchResult.Shortcodes);
            }

            if (searchResult.Buddies?.Any() == true)
            {
               items.AddRange(searchResult.Buddies);
            }

            if (searchResult.Groups?.Any() == true)
            {
               items.AddRange(searchResult.Groups);
            }

            if (searchResult.Users?.Any() == true)
            {
               items.AddRange(searchResult.Users);
            }

            if (searchResult.Contacts?.Any() == true)
            {
               items.AddRange(searchResult.Contacts);
            }

            if (searchResult.TelephonyGroups?.Any() == true)
            {
               items.AddRange(searchResult.TelephonyGroups);
            }
         }

         // The explicit type arguments select the three-argument overload. The list is built on
         // the calling thread, and only the view-model work runs on the UI thread.
         LanbeNoObject.RunOnUiThread<DialTarget, bool, List<IContentSearch>>(DoLoadContent, searchResult?.DialableTarget, hasFilter, items);
      }

      private void DoLoadContent(DialTarget dialableTarget, bool hasFilter, ICollection<IContentSearch> newContent = null)
      {
         _counter++;

         if (p_log.IsVerboseEnabled)
         {
            p_log.Verbose($"******************** DoLoadContent ********************\r\n**** Called {_counter} times with {newContent.Count} items, hasFilter={hasFilter}");
         }

         var totalStopwatch = Stopwatch.StartNew();
         var itemCount = newContent.Count;
         var generateStopwatch = Stopwatch.StartNew();

         // Mark all current items as stale
         foreach (var viewModel in Content)
         {
            viewModel.IsStale = true;
         }

         // The dial row is reused only when it is already the first row and shows the same text as
         // the target's Destination. Otherwise a new one is built. Because a reused dial row is no
         // longer stale, GetContentViewModels cannot claim it and the dispose loop skips it.
         ContentCallViewModel callViewModel = null;
         if (dialableTarget != null)
         {
            var firstCallViewModel = Content.FirstOrDefault() as ContentCallViewModel;
            if (firstCallViewModel != null && firstCallViewModel.PhoneNumber == dialableTarget.Destination.ToString())
            {
               firstCallViewModel.IsStale = false;
               callViewModel = firstCallViewModel;
            }
            else
            {
               callViewModel = new ContentCallViewModel(dialableTarget.Destination.ToString(), false, false);
            }
         }

         // This call must come before the dispose loop. It clears IsStale on the rows it reuses,
         // so only rows still stale afterwards are disposed.
         var viewModels = GetContentViewModels(newContent, Content, out var cacheHits);
         generateStopwatch.Stop();

         // Dispose the items that are no longer shown
         foreach (var viewModel in Content)
         {
            if (viewModel.IsStale)
            {
               (viewModel as IDisposable)?.Dispose();
            }
         }

         // Clearing and re-adding makes the rows follow the order of the new items, with any dial
         // row first.
         Content.Clear();

         if (callViewModel != null)
         {
            Content.Add(callViewModel);
         }

         if (viewModels.Any())
         {
            foreach (var viewModel in viewModels)
            {
               Content.Add(viewModel);
            }
         }

         totalStopwatch.Stop();

         if (p_log.IsVerboseEnabled)
         {
            p_log.Verbose($"LoadContent(): It took [{generateStopwatch.Elapsed.TotalMilliseconds}] ms to generate [{viewModels.Count}] views.");
            p_log.Verbose($"LoadContent(): It took [{totalStopwatch.Elapsed.TotalMilliseconds}] ms to load [{itemCount}] items");
         }

         if (IsEmpty)
         {
            // An empty page with no active filter shows an empty title instead of the no-result
            // text.
            NoContentViewModel.Title = hasFilter ? Resources.NoSearchResult : "";
         }

         OnPropertyChanged(nameof(IsEmpty));
      }

      private ContentItemBaseViewModel CreateViewModelForItem(IContentSearch item)
      {
         try
         {
            // The first matching case wins, so an item implementing several of these interfaces
            // gets the view model of the earliest listed one. Unknown types and constructor
            // exceptions both return null, which GetContentViewModels drops.
            switch (item)
            {
               case IUser user:
                  return new ContentItemUserViewModel(user);
               case IBuddy buddy:
                  return new ContentItemUserViewModel(buddy);
               case ILanbeNoContact contact:
                  return new ContentItemContactViewModel(contact, "Y");
               case IGroup group:
                  return new ContentItemGroupViewModel(p_log, group) { NavigationContext = NavigationContext };
               case IShortcode shortcode:
                  return new CallWindow2.ShortcodeViewModel(shortcode);
               case ITelephonyGroupSnapshot snapshot:
                  return new TelephonyGroupSnapshotViewModel(p_log, snapshot);
               default:
                  p_log.Warn("Unable to create a view model for the unknown item type " + item.GetType().FullName);
                  return null;
            }
         }
         catch (Exception ex)
         {
            p_log.Error("Exception while trying to create a viewModel for contentitem", ex);
            return null;
         }
      }

      /// <summary>
      /// A row still marked stale that shows the same object can be shown again.
      /// </summary>
      private static ContentItemBaseViewModel FindExistingViewModel(IEnumerable<ContentItemBaseViewModel> oldContent, IContentSearch item)
      {
         // The caller clears IsStale on a match, so each old row is claimed at most once. A second
         // item with the same ObjectId therefore gets a new view model.
         return oldContent.FirstOrDefault(viewModel => viewModel.IsStale && viewModel.ObjectId == item.ObjectId);
      }

      private Collection<ContentItemBaseViewModel> GetContentViewModels(ICollection<IContentSearch> newContent, IEnumerable<ContentItemBaseViewModel> oldContent, out int cacheHits)
      {
         cacheHits = 0;
         var viewModels = new Collection<ContentItemBaseViewModel>();
         // This is worked out once, so an empty page skips the lookup for every item.
         var hasOldContent = oldContent != null && oldContent.Any();

         foreach (var item in newContent)
         {
            // Skipping null items also keeps CreateViewModelForItem from calling GetType on null.
            if (item == null)
            {
               continue;
            }

            ContentItemBaseViewModel viewModel = null;
            if (hasOldContent)
            {
               viewModel = FindExistingViewModel(oldContent, item);
            }

            if (viewModel != null)
            {
               viewModel.IsStale = false;
               // Counts the rows reused instead of rebuilt.
               cacheHits++;
            }
            else
            {
               viewModel = CreateViewModelForItem(item);
            }

            if (viewModel != null)
            {
               try
               {
                  viewModels.Add(viewModel);
               }
               catch (Exception ex)
               {
                  p_log.Error("Exception while trying to add viewModel viewModels collection: ", ex);
               }
            }
         }

         return viewModels;
      }
   }
}
