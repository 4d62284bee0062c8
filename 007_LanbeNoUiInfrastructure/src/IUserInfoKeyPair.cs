/*
 * Title and value pair with hint and validity flags, comparable through IEquatable.
 */
using System;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IUserInfoKeyPair : IEquatable<IUserInfoKeyPair>
    {
        bool IsHint { get; }

        string Title { get; }

        string Value { get; }

        bool IsValid { get; }
    }
}
