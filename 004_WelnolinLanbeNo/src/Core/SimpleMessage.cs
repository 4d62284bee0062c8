/*
 * Holds a text message with an optional UTC validity window, a severity and an author, and reports
 * whether it is valid right now. Update replaces the window, severity and text through the
 * Component setters. It raises a separate IsValid change when the update flips validity.
 */
using System;
using JetBrains.Annotations;
using Welnolin.LanbeNo.DataObjects;

namespace Welnolin.LanbeNo.Core
{
    public sealed class SimpleMessage : Component
    {
        private DataObjectReference m_Author;
        private DateTime? m_fromUtc;
        private readonly string m_id;
        private SimpleMessageSeverity m_severity;
        private string m_text;
        private DateTime? m_toUtc;

        public DataObjectReference Author => m_Author;
        public DateTime? FromUtc => m_fromUtc;
        public string Id => m_id;
        /// <summary>
        /// True when the id is null or empty.
        /// </summary>
        public bool IsPersistent => String.IsNullOrEmpty(m_id);
        public bool IsValid
        {
            get
            {
                // Valid only with non-empty text and the current UTC time inside the window, both
                // bounds inclusive. A missing bound is open, so FromUtc 09:00 with no ToUtc is
                // valid from 09:00 on.
                if (String.IsNullOrEmpty(m_text))
                    return false;
                var now = DateTime.UtcNow;
                if (m_fromUtc.HasValue && m_fromUtc.Value > now)
                    return false;
                if (m_toUtc.HasValue && m_toUtc.Value < now)
                    return false;
                return true;
            }
        }
        public DateTime ReceivedUtc => m_createdUtc;
        public SimpleMessageSeverity Severity => m_severity;
        public string Text => m_text;
        public DateTime? ToUtc => m_toUtc;

        /// <summary>
        /// Set once when the instance is created and exposed as ReceivedUtc.
        /// </summary>
        private readonly DateTime m_createdUtc = DateTime.UtcNow;
        internal SimpleMessage(string id, DateTime? fromUtc, DateTime? toUtc, [NotNull] string text, SimpleMessageSeverity severity, DataObjectReference author)
        {
            Constraints.NotNullOrEmpty(text, nameof(text));

            m_id = id;
            m_fromUtc = fromUtc;
            m_toUtc = toUtc;
            m_text = text;
            m_severity = severity;
            m_Author = author;
        }

        public override string ToString() => $"FromUtc={m_fromUtc} ToUtc={m_toUtc} Severity={m_severity} Author={m_Author} Text={m_text}";
        internal void Update(DateTime? fromUtc, DateTime? toUtc, string text, SimpleMessageSeverity severity)
        {
            // IsValid reads the clock, so this comparison only raises changes caused by the new
            // values, not by time passing; author and id stay unchanged.
            var wasValid = this.IsValid;

            this.SetPropertyNullableEquatableStruct(ref this.m_fromUtc, fromUtc, nameof(this.FromUtc));
            this.SetPropertyNullableEquatableStruct(ref this.m_toUtc, toUtc, nameof(this.ToUtc));
            this.SetPropertyComparableStruct(ref this.m_severity, severity, nameof(this.Severity));
            this.SetPropertyComparable(ref this.m_text, text, nameof(this.Text));

            if (wasValid != this.IsValid)
                this.InvokePropertyChanged(nameof(this.IsValid));
        }
    }
}
