/*
 * Keeps the members of the group in GroupContext in two lists, logged in and logged out, each
 * sorted by title. OnLoad fills both lists through LanbeNoObject.RunOnUiThread and subscribes to
 * the group's MemberAdded and MemberRemoved events. Each member view model it creates is also
 * subscribed, so an IsLoggedIn change moves it to the other list. Every list change ends in
 * OnMemberCount_PropertiesChanged, which raises the count and label notifications and recomputes
 * the HaveMembers flags. OnUnload detaches the group events, empties both lists, and unsubscribes
 * and disposes the member view models, so the lists stay empty until OnLoad runs again.
 */
using ModuleMainWindow.CommonViews;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using LanbeNo.Ui.Infrastructure;
using Welnolin.Collections.Generic;

namespace ModuleMainWindow.Groups
{
  using Properties = LanbeNo.Ui.Infrastructure.Properties;

  public class GroupMembersViewModel : GroupBaseViewModel
  {
    public ObservableCollection<GroupMemberViewModel> LoggedInMembers { get; } =
      new ObservableCollection<GroupMemberViewModel>();

    public ObservableCollection<GroupMemberViewModel> LoggedOutMembers { get; } =
      new ObservableCollection<GroupMemberViewModel>();

    private bool _haveMembers;
    private bool _haveLoggedInMembers;

    public GroupMembersViewModel()
    {
      MissingContentItem = new MissingContentItemViewModel(Properties.Resources.GroupNoRegisteredMembers);

      NoMembersLoggedInViewModel = new MissingContentItemViewModel(Properties.Resources.GroupNoMembersLoggedin);
    }

    #region Public Properties

    /// <summary>
    /// Derived from both list counts: with 3 logged in and 2 logged out this is 5, so
    /// NumLoggedInOfTotalMembers reads "(3/5)".
    /// </summary>
    public int TotalMemberCount => NumLoggedIn + NumLoggedOut;

    public int NumLoggedIn => LoggedInMembers.Count;

    public string NumLoggedInOfTotalMembers => $"({NumLoggedIn}/{TotalMemberCount})";

    public string NumLoggedOutOfTotalMembers => $"({NumLoggedOut}/{TotalMemberCount})";

    /// <summary>
    /// The free count comes from the group, not from the lists. With 2 free and 3 logged in this
    /// reads "2 / 3"; with no group the free part is 0.
    /// </summary>
    public string MemberAvailability => $"{FreeMembersCount} / {NumLoggedIn}";

    public string MemberAvailabilityText => Properties.Resources.FreeAndLoggedInMembers;

    public int NumLoggedOut => LoggedOutMembers.Count;

    /// <summary>
    /// Raises a notification only on an actual change; OnMemberCount_PropertiesChanged assigns it
    /// after every list change.
    /// </summary>
    public bool HaveMembers
    {
      get { return _haveMembers; }
      set
      {
        if (_haveMembers != value)
        {
          _haveMembers = value;
          OnPropertyChanged("HaveMembers");
        }
      }
    }

    public bool HaveLoggedInMembers
    {
      get { return _haveLoggedInMembers; }
      set
      {
        if (_haveLoggedInMembers != value)
        {
          _haveLoggedInMembers = value;
          OnPropertyChanged("HaveLoggedInMembers");
        }
      }
    }

    #endregion

    public int FreeMembersCount => GroupContext?.Group?.FreeMembersCount ?? 0;

    public MissingContentItemViewModel MissingContentItem { get; }

    public MissingContentItemViewModel NoMembersLoggedInViewModel { get; }

    #region GroupBaseViewModel

    protected override void OnLoad()
    {
      // A group is required, so loading fails at once with an exception instead of leaving the
      // lists empty.
      var group = GroupContext?.Group;
      if (group == null)
      {
        throw new InvalidOperationException("Unable to retrieve GroupContext since current reference is null.");
      }

      LanbeNoObject.RunOnUiThread(LoadGroupMembers, group);
      group.MemberAdded += Group_MemberAdded;
      group.MemberRemoved += Group_MemberRemoved;
    }

    protected override void OnUnload()
    {
      var group = GroupContext?.Group;
      if (group != null)
      {
        group.MemberAdded -= Group_MemberAdded;
        group.MemberRemoved -= Group_MemberRemoved;

        // Snapshots are taken before Clear so the loops below can still reach every view model
        // after the lists are emptied.
        var loggedIn = LoggedInMembers.ToArray();
        var loggedOut = LoggedOutMembers.ToArray();

        LoggedInMembers.Clear();
        LoggedOutMembers.Clear();

        foreach (var memberVm in loggedIn)
        {
          if (memberVm != null)
          {
            // Detaching stops this view model from moving between lists after unload.
            memberVm.PropertyChanged -= MemberVm_PropertyChanged;
            (memberVm as IDisposable)?.Dispose();
          }
        }

        foreach (var memberVm in loggedOut)
        {
          if (memberVm != null)
          {
            memberVm.PropertyChanged -= MemberVm_PropertyChanged;
            (memberVm as IDisposable)?.Dispose();
          }
        }
      }
    }

    #endregion

    #region Event Handlers

    private void MemberVm_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (sender == null || e == null)
        return;

      // The cast holds because only GroupMemberViewModel instances are subscribed, in
      // CreateAndAddMemberToCorrectList.
      var member = (GroupMemberViewModel) sender;
      switch (e.PropertyName)
      {
        case "IsLoggedIn":
          if (member.IsLoggedIn)
          {
            LanbeNoObject.RunOnUiThread(MoveMember, member, LoggedOutMembers, LoggedInMembers);
          }
          else
          {
            LanbeNoObject.RunOnUiThread(MoveMember, member, LoggedInMembers, LoggedOutMembers);
          }

          break;

        // An IsFree change alters FreeMembersCount but neither list, so only the notifications are
        // raised.
        case "IsFree":
          // Update which members are active without moving them around
          OnMemberCount_PropertiesChanged();
          break;
      }
    }

    private void Group_MemberRemoved(object sender, GroupMemberRemovedEventArgs e)
    {
      var member = e.GroupMember;
      if (member != null)
      {
        LanbeNoObject.RunOnUiThread(RemoveMember, member);
      }
    }

    private void Group_MemberAdded(object sender, GroupMemberAddedEventArgs e)
    {
      var member = e.GroupMember;
      if (member != null)
      {
        // The group handed to the new view model is the event sender, not GroupContext.Group.
        LanbeNoObject.RunOnUiThread(CreateAndAddMemberToCorrectList, sender as IGroup, member);
      }
    }

    #endregion

    private void LoadGroupMembers(IGroup group)
    {
      if (group == null)
        return;

      foreach (var member in group.Members)
      {
        if (member != null)
        {
          CreateAndAddMemberToCorrectList(group, member);
        }
      }
    }

    private void CreateAndAddMemberToCorrectList(IGroup group, IGroupMember member)
    {
      // The view model is built, subscribed, placed in the list matching its IsLoggedIn and
      // counted, in that order.
      var m = new GroupMemberViewModel(group, member)
      {
        NavigationContext = GroupContext?.NavigationContext,
      };

      m.PropertyChanged += MemberVm_PropertyChanged;
      if (m.IsLoggedIn)
      {
        AddToSortedList(LoggedInMembers, m);
      }
      else
      {
        AddToSortedList(LoggedOutMembers, m);
      }

      OnMemberCount_PropertiesChanged();
    }

    #region Member List Methods

    /// <summary>
    /// Inserts before the first entry whose title compares greater, case-insensitively in the
    /// current culture, so the list stays sorted. With [Anna, Carl], "bert" finds Carl at index 1
    /// and gives [Anna, bert, Carl]. Equal titles go after existing ones, and when no title is
    /// greater the item is appended.
    /// </summary>
    private static void AddToSortedList(ObservableCollection<GroupMemberViewModel> list,
      GroupMemberViewModel viewModel)
    {
      var nextIndex =
        list.FindIndex(
          m => string.Compare(m.Title, viewModel.Title, StringComparison.CurrentCultureIgnoreCase) > 0);
      if (nextIndex >= 0)
      {
        list.Insert(nextIndex, viewModel);
      }
      else
      {
        list.Add(viewModel);
      }
    }

    private void MoveMember(GroupMemberViewModel member, ObservableCollection<GroupMemberViewModel> source,
      ObservableCollection<GroupMemberViewModel> dest)
    {
      // Inserts into dest only when the member was in source, so a repeated IsLoggedIn
      // notification cannot add it twice.
      if (source.Remove(member))
      {
        AddToSortedList(dest, member);
      }

      OnMemberCount_PropertiesChanged();
    }

    private void RemoveMember(IGroupMember member)
    {
      // Checks the logged-in list first and searches the logged-out list only when no match is
      // found there.
      if (!RemoveMemberFromList(LoggedInMembers, member))
      {
        RemoveMemberFromList(LoggedOutMembers, member);
      }

      OnMemberCount_PropertiesChanged();
    }

    private bool RemoveMemberFromList(ObservableCollection<GroupMemberViewModel> membersList, IGroupMember member)
    {
      GroupMemberViewModel vm = null;
      foreach (var memberVm in membersList)
      {
        // Matching is by ObjectId, because the event carries the group member, not its view model.
        if (member.ObjectId == memberVm.ObjectId)
        {
          vm = memberVm;
          membersList.Remove(memberVm);
          // Leaving the loop right after Remove is needed; continuing a foreach over a changed
          // collection would throw.
          break;
        }
      }

      if (vm != null)
      {
        vm.PropertyChanged -= MemberVm_PropertyChanged;
      }

      return vm != null;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// MemberAvailability is included because it shows NumLoggedIn. HaveLoggedInMembers is true
    /// only when the logged-in list has entries.
    /// </summary>
    private void OnMemberCount_PropertiesChanged()
    {
      OnPropertyChanged("NumLoggedIn");
      OnPropertyChanged("NumLoggedOut");
      OnPropertyChanged("MemberAvailability");
      OnPropertyChanged("TotalMemberCount");
      OnPropertyChanged("NumLoggedInOfTotalMembers");
      OnPropertyChanged("NumLoggedOutOfTotalMembers");
      HaveMembers = LoggedInMembers.Any() || LoggedOutMembers.Any();
      HaveLoggedInMembers = LoggedInMembers.Any();
    }

    #endregion
  }
}
