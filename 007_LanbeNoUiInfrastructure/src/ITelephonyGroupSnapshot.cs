/*
 * A view of a telephony group: its name and extension, queue open state, queued call count,
 * longest wait, and member counts by logon state. Reload refreshes it, and IComparable lets groups
 * be sorted.
 */
using System;
using Welnolin.LanbeNo.Softphone;
using System.Threading.Tasks;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Provides extended information of a group.
    /// </summary>
    public interface ITelephonyGroupSnapshot : ILanbeNoObject, IEntity, IContentSearch, IComparable
    {
        string DisplayName { get; }

        string Extension { get; }

        IExtension ExtensionObj { get; }

        bool IsLoggedOn { get; }

        bool IsQueueOpen { get; }

        int NumQueueingCalls { get; }

        TimeSpan? LongestQueuedCallTime { get; }

        int FreeMembersCount { get; }

        int LoggedOnMemberCount { get; }

        int LoggedOffMemberCount { get; }

        int TotalMemberCount { get; }

        Task Reload();

        bool WarnNoUserLoggedIn { get; }
    }
}
