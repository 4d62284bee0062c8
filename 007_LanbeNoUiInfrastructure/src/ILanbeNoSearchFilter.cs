/*
 * Criteria for a name resolution search: data-object reference, phone number, topic, and whether
 * an exact match is required.
 */
using Welnolin.LanbeNo.DataObjects;

namespace LanbeNo.Ui.Infrastructure
{
    public interface ILanbeNoSearchFilter
    {
        DataObjectReference        DataObjectReference { get; }

        string                     Phonenumber { get; }

        INameResolutionTopic       Topic { get; }

        bool RequireExactMatch { get; }
    }
}
