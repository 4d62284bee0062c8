/*
 * Contact that is a content item, searchable entity, change notifier and disposable, with display
 * name, company name, a HasPhonenumbers flag and a read-only phone number list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace LanbeNo.Ui.Infrastructure
{
    public interface ILanbeNoContact : IContentItem, IContentSearch, IEntity, INotifyPropertyChanged, IDisposable
    {
        string                                 DisplayName { get; }

        string                                 CompanyName { get; }

        bool                                   HasPhonenumbers { get; }

        IReadOnlyList<IContactPhoneNumber>     Phonenumbers { get; }
    }
}
