/*
 * Accepts a call history data object but stores none of it.
 */
using Welnolin.LanbeNo.DataObjects.Classes;

namespace LanbeNo.Ui.Services
{
    public class GroupHistoryItem
    {
        public GroupHistoryItem(CallHistoryDataObject dataObject)
        {
        }

    }
}
