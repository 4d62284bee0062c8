/*
 * Extends the tooltip with a list of user info title and value pairs, each addable with a hint
 * flag.
 */
using System.Collections.Generic;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IContentItemUserToolTip : IContentItemToolTip
    {
        IList<IUserInfoKeyPair> UserInfoList { get; }
        bool HasUserInfoList { get; }

        void AddUserInfo(string title, string value, bool isHint = false);
    }
}
