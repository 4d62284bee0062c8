/*
 * Disposable search configured through SearchText, Classes and MaxRows, which reports its results
 * by raising SearchCompleted with SearchCompletedEventArgs.
 */
using System;
using System.Collections.Generic;

using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    public interface ILanbeNoSearch : IDisposable
    {
        event EventHandler<SearchCompletedEventArgs>    SearchCompleted;

        IReadOnlyList<string>                           Classes { get; set; }

        string                                          SearchText { get; set; }

        int                                             MaxRows { get; set; }
    }
}
