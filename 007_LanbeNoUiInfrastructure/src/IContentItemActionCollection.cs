/*
 * Keeps the actions offered for a content item, with ActionAdded and ActionRemoved events for
 * observers. Actions are added with a data type, delegate and target address, optional title, hint
 * flag and classes, and removed by data type or all at once. The first action matching an optional
 * class filter supplies a tooltip or an address.
 */
using System;
using System.Collections.Generic;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IContentItemActionCollection : IDisposable
    {
        event EventHandler<ContentItemMenuActionEventArgs> ActionAdded;

        event EventHandler<ContentItemMenuActionEventArgs> ActionRemoved;

        ICollection<IContentItemAction> Actions { get; }

        void AddAction(ActionDataType dataType, Action<IContentItemAction> action, string targetAddress, string title = null, bool isHint = false,
            ActionClasses classTypes = ActionClasses.None);

        string ActionsLinQ { get; }

        void RemoveAction(ActionDataType type);

        void ClearActions();

        string GetToolTipFromFirstAction(string title, string subTitle, ActionClasses classFilter = ActionClasses.None);

        string GetAddressFromFirstAction(ActionClasses classFilter = ActionClasses.None);
    }
}
