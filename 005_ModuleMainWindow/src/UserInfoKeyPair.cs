/*
 * Immutable title and value row for user tooltips. IsValid requires both to be non-blank. Equality
 * compares titles only, case-sensitively under the invariant culture, and ignores Value and
 * IsHint.
 */
using System;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    public class UserInfoKeyPair : IUserInfoKeyPair, IEquatable<IUserInfoKeyPair>
    {
        public UserInfoKeyPair(string title, string value, bool isHint = false)
        {
            IsHint = isHint;
            Title = title;
            Value = value;
        }

        public bool IsHint { get; }
        public string Title { get; }
        public string Value { get; }
        public bool IsValid => !string.IsNullOrWhiteSpace(Title) && !string.IsNullOrWhiteSpace(Value);

        public bool Equals(IUserInfoKeyPair other)
        {
            // A null other is compared as if its title were empty.
            return string.Equals(Title, other?.Title ?? "", StringComparison.InvariantCulture);
        }
    }
}
