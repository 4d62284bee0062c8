using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Welnolin;
using LanbeNo.Ui.Infrastructure;

using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Helpers;
using LanbeNo.Ui.Infrastructure.Properties;

namespace LanbeNo.Ui.Services
{
  /// <summary>
  /// Represents a collection of actions that is bound to a contentItem
  /// </summary>
  public class ContentItemActionCollection : IContentItemActionCollection, IDisposable
  {
    private bool _disposed;

    /// <summary>
    /// DataLog for internal logging
    /// </summary>
    private readonly LogWriter _log;

    /// <summary>
    /// Event is raised when an action is added
    /// </summary>
    public event EventHandler<ContentItemMenuActionEventArgs> ActionAdded;

    /// <summary>
    /// Event is raised when an action is removed
    /// </summary>
    public event EventHandler<ContentItemMenuActionEventArgs> ActionRemoved;


    /// <summary>
    /// Constructor of ContentItemActionCollection
    /// </summary>
    public ContentItemActionCollection( LogWriter log)
    {
      _log = log;
      Actions = new Collection<IContentItemAction>();
      ActionsLinQ = "";
    }

    /// <summary>
    /// read-only collection of selectable Targets
    /// </summary>
    public ICollection<IContentItemAction> Actions { get; }

    /// <summary>
    /// Linq can request this word to search for this contentItem
    /// </summary>
    public string ActionsLinQ { get; private set; }


    /// <summary>
    /// Adds a new possible action to the contentItem
    /// </summary>
    /// <param name="dataType">Datatype of the action</param>
    /// <param name="action">Action to perform when executing</param>
    /// <param name="target">readable target, which could be a number, email address or other</param>
    /// <param name="displayname">Displaying what this action does</param>
    /// <param name="classTypes">Forces an action class, in case the datatype does not know this.</param>
    public void AddAction(ActionDataType dataType, Action<IContentItemAction> action, string target, string displayname = null, bool isHint = false, ActionClasses classTypes = ActionClasses.None)
    {
      //The uses does not specify classtype, so we can find the ActionClass by datatype.
      var actionClass = classTypes != ActionClasses.None ? classTypes : ContentItemAction.ActionClassFromDataType(dataType);

      //if there is no target, and its a callable type, then we can ignore it.
      if (string.IsNullOrWhiteSpace(target))
      {
        // A blank target is dropped only for callable types; other types are still added with the
        // blank target.
        if (ContentItemAction.IsCallableAction(dataType))
        {
          return;
        }
      }

      //If exists, then we ignore it, because this contentItem can never have multiple targets for the same item.
      //Ex. contentItem can NOT have two 400's in the same collection.
      foreach (var allreadyPresent in Actions)
      {
        // A duplicate needs the same DataType, resolved ActionClass and Target; the Target
        // comparison is ordinal and case-sensitive.
        if (allreadyPresent.DataType == dataType)
        {
          if (allreadyPresent.ActionClass == actionClass)
          {
            if (allreadyPresent.Target == target)
            {
              return;
            }
          }
        }
      }

      var newItem = new ContentItemAction(dataType, target)
      {
        Execute = action,
        ActionClass = actionClass
      };

      //only use this if something was passed to it.
      if (displayname != null)
      {
        // With no displayname, the value ContentItemAction set itself is kept.
        newItem.Displayname = displayname;
      }

      newItem.IsHint = isHint;

      Actions.Add(newItem);

      //Update the LinQ, so LinQ knows what to search for this item.
      ActionsLinQ = (ActionsLinQ ?? "");
      // Each add appends a space and one term, e.g. "" becomes " a" and then " a b"; SendIM
      // targets go in raw, all others through PhoneNumberHelper.Cleanup.
      if (dataType == ActionDataType.SendIM)
      {
        ActionsLinQ += " " + target;
      }
      else
      {
        ActionsLinQ += " " + PhoneNumberHelper.Cleanup(target);
      }

      //Raise event
      ActionAdded?.Invoke(this, new ContentItemMenuActionEventArgs(newItem));
    }

    public void ClearActions()
    {
      if (Actions.Any())
      {
        // Work on a copy and clear first, so ActionRemoved handlers already see an empty Actions
        // and the loop is not enumerating a changing collection.
        var tempList = new List<IContentItemAction>(Actions);
        Actions.Clear();
        foreach (var entity in tempList)
        {
          // Each action gets its own try, so one failing handler or Dispose is logged and the
          // remaining actions are still raised and disposed.
          try
          {
            ActionRemoved?.Invoke(this, new ContentItemMenuActionEventArgs(entity));
            entity.Dispose();
          }
          catch (Exception x)
          {
            _log.Error("Unable to clear ContentItem targets", x);
          }
        }
      }
    }


    /// <summary>
    /// Removes existing possitble action from the contentItem
    /// </summary>
    /// <param name="dataType">Datatype of the actions you want to remove</param>
    public void RemoveAction(ActionDataType dataType)
    {
      try
      {
        // Only the first action with this DataType is removed, whatever its ActionClass or Target;
        // any others with the same DataType stay.
        var firstOrDefault = new List<IContentItemAction>(Actions).FirstOrDefault(t => t.DataType == dataType);
        if (firstOrDefault != null)
        {
          Actions.Remove(firstOrDefault);
          ActionRemoved?.Invoke(this, new ContentItemMenuActionEventArgs(firstOrDefault));
          firstOrDefault.Dispose();
        }
      }
      catch (Exception x)
      {
        _log.Error(string.Format("Exception when removing Target: '{0}'", dataType), x);
      }
    }

    /// <summary>
    /// Convert to tooltip string from the first possible action
    /// </summary>
    /// <param name="title">Overriden title</param>
    /// <param name="subTitle">Overriden subTitle</param>
    /// <param name="classFilter">Optional. Defines which ActionClass is match before returning.</param>
    public string GetToolTipFromFirstAction(string title, string subTitle, ActionClasses classFilter = ActionClasses.None)
    {
      //If no actinos are available, then we have nothing to return
      if (!Actions.Any()) 
        return "";

      foreach (var item in Actions)
      {
        // HasFlag lets a filter combine several classes; an action whose ActionClass is None
        // matches every filter, because HasFlag of zero is always true.
        if (classFilter == ActionClasses.None || (classFilter != ActionClasses.None && classFilter.HasFlag(item.ActionClass)))
        {
          return GetToolTipFromAction(item, title, subTitle);
        }
      }

      return "";
    }

    /// <summary>
    /// Returns the first address, as a string, from one of the existing target actions
    /// </summary>
    /// <param name="classFilter">Optional. Defines which ActionClass is match before returning.</param>
    public string GetAddressFromFirstAction(ActionClasses classFilter = ActionClasses.None)
    {
      //If no actinos are available, then we have nothing to return
      if (!Actions.Any()) 
        return null;

      foreach (var item in Actions)
      {
        if (classFilter == ActionClasses.None || (classFilter != ActionClasses.None && classFilter.HasFlag(item.ActionClass)))
        {
          // Collection keeps insertion order, so this is the earliest added match.
          return item.Target;
        }
      }

      return null;
    }

    /// <summary>
    /// Returns the 'predefined' message for the first possible action
    /// </summary>
    /// <param name="action">Action</param>
    private string GetToolTipFromAction(IContentItemAction action, string displayname, string subTitle)
    {
      var usableDisplayname = displayname;
      if (string.IsNullOrEmpty(usableDisplayname))
      {
        // An empty title falls back to the action's Target.
        usableDisplayname = action.Target;
      }

      if (action.IsCallable())
      {
        // Transfer is checked before the plain call text, so transfer actions never get the call
        // wording.
        if (action.ActionClass == ActionClasses.Transfer)
        {
          if (string.IsNullOrWhiteSpace(action.Displayname))
          {
            return Resources.DoubleClickToTransferCall + " " + usableDisplayname;
          }
          else
          {
            return Resources.DoubleClickToTransferCall + " " + usableDisplayname + " (" + action.Displayname + ")";
          }
        }

        if (string.IsNullOrWhiteSpace(action.Displayname))
        {
          return Resources.DoubleClickToCall + " " + usableDisplayname;
        }
        else
        {
          return Resources.DoubleClickToCall + " " + usableDisplayname + " (" + action.Displayname + ")";
        }
      }

      if (action.DataType == ActionDataType.NewFlow)
      {
        if (string.IsNullOrWhiteSpace(subTitle))
        {
          // This uses the title exactly as passed, with no fallback to Target, so an empty title
          // gives empty quotes.
          return Resources.DoubleClickToCreateActivity + " \"" + displayname + "\"";
        }
        else
        {
          return Resources.DoubleClickToCreateActivity + " \"" + displayname + "\" (" + subTitle + ")";
        }
      }

      // Non-callable actions other than NewFlow have no tooltip.
      return "";
    }

    /// <summary>
    /// Dispose of this contentItemAction
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (_disposed)
      {
        return;
      }

      if (disposing)
      {
        // Handlers are dropped first, so disposing here never raises ActionRemoved.
        ActionAdded = null;
        ActionRemoved = null;
        // The snapshot is taken and the collection cleared before any action is disposed, so
        // Actions is already empty while actions dispose.
        var tempList = Actions.ToArray();
        Actions.Clear();

        foreach (var action in tempList)
        {
          action.Dispose();
        }
      }

      // Only a Dispose(true) call marks the instance disposed, so after Dispose(false) a later
      // Dispose(true) still releases the actions.
      _disposed = disposing;
    }

    /// <summary>
    /// Dispose of this contentItemAction
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
}
