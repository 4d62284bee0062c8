/*
 * Maps presence, Teams availability and phone line state, plus an unconditional-forward
 * destination, to the four shared brushes, glyph strings and localized text shown for a contact or
 * line. For a line, forwarding wins over line state: the line methods first check
 * IsForwardedToVoicemail and HaveForwardingDestination, and only fall through to the SPLineState
 * switch when the destination is null or an empty marker. IsDestinationEmpty decides what counts
 * as no destination and is also used for group overflow text. Every member is static, and the only
 * state is the four brushes created once per process.
 */
using System;
using System.Windows.Media;
using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.Softphone;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow.Helpers
{
    public static class DeviceStatusFormatter
    {
        /// <summary>
        /// The same brush instance is returned by every method below and is not frozen, so a change
        /// to its Color would show everywhere it is bound.
        /// </summary>
        public static readonly SolidColorBrush Green = new SolidColorBrush(Color.FromRgb(112, 190, 68));

        public static readonly SolidColorBrush Red = new SolidColorBrush(Color.FromRgb(244, 63, 57));

        public static readonly SolidColorBrush Yellow = new SolidColorBrush(Color.FromRgb(250, 214, 31));

        public static readonly SolidColorBrush Grey = new SolidColorBrush(Color.FromRgb(108, 110, 109));

        /// <summary>
        /// Diversion only affects Online, where an online user with diversion shows Yellow instead
        /// of Green; every other status ignores isDiverted. BusyOnExtension and the busy,
        /// do-not-disturb and away states share Red, and anything else, including values not
        /// listed, falls to Grey.
        /// </summary>
        public static SolidColorBrush GetPresenceStatusColor(PresenceStatus status, bool isDiverted)
        {
            switch (status)
            {
                case PresenceStatus.Online: return isDiverted ? Yellow : Green;
                case PresenceStatus.AvailableOnExtension: return Green;
                case PresenceStatus.BusyOnExtension: return Red;

                case PresenceStatus.Busy:
                case PresenceStatus.DoNotDisturb:
                case PresenceStatus.Away:
                case PresenceStatus.BeRightBack:
                    return Red;

                case PresenceStatus.Offline:
                case PresenceStatus.Unknown:
                case PresenceStatus.AlwaysAvailable:
                case PresenceStatus.AlwaysOnline:
                    return Grey;
                default:
                    return Grey;
            }
        }

        public static string GetPresenceStatusGlyph(PresenceStatus status)
        {
            return "A";
        }

        /// <summary>
        /// Builds the text from whichever of the three parts are non-blank, checked in a fixed
        /// order. With code X, description Lunch and message back soon the result is X Lunch -
        /// "back soon". With code and message but no description, the first two cases fail and only
        /// the quoted message is returned, so the code is dropped. A description alone matches no
        /// case and falls through to the status fallback.
        /// </summary>
        public static string GetPresenceDescription(PresenceStatus status, string diversionCode, string presenceDescription, string message)
        {
            var haveDiversionCode = !string.IsNullOrWhiteSpace(diversionCode);
            var havePresenceDescription = !string.IsNullOrWhiteSpace(presenceDescription);
            var haveMessage = !string.IsNullOrWhiteSpace(message);

            if (haveDiversionCode && haveMessage && havePresenceDescription)
                return $"{diversionCode} {presenceDescription} - \"{message}\"";

            if (haveDiversionCode && havePresenceDescription)
                return $"{diversionCode} {presenceDescription}";

            if (haveMessage)
                return $"\"{message}\"";

            if (haveDiversionCode)
                return $"{diversionCode}";

            // Only Online (available) gets fallback text; every other status with no parts gives an empty
            // string.
            return status == PresenceStatus.Online ? Resources.PresenceStatusOnline : "";
        }

        /// <summary>
        /// Wraps a non-blank message in double quotes, adding only the quote that is missing, so
        /// "hi" stays as it is and hi" becomes "hi". Null, empty or whitespace input is returned
        /// unchanged.
        /// </summary>
        public static string GetPresenceMessage(string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                if (!message.StartsWith("\"", StringComparison.InvariantCultureIgnoreCase))
                {
                    message = "\"" + message;
                }

                if (!message.EndsWith("\"", StringComparison.InvariantCultureIgnoreCase))
                {
                    message += "\"";
                }
            }

            return message;
        }

        /// <summary>
        /// Any forwarding destination, voicemail or another number, turns the line Red whatever the
        /// line state is. Only with no destination does Online give Green, Busy give Red and every
        /// other state give Grey.
        /// </summary>
        public static SolidColorBrush GetLineStatusColor(SPLineState linestate, Uri unconditionalForwardDest)
        {
            if (IsForwardedToVoicemail(unconditionalForwardDest))
            {
                return Red;
            }

            if (HaveForwardingDestination(unconditionalForwardDest))
            {
                return Red;
            }

            SolidColorBrush fillColor;

            switch (linestate)
            {
                case SPLineState.Online:
                    fillColor = Green;
                    break;
                case SPLineState.Busy:
                    fillColor = Red;
                    break;
                default:
                    fillColor = Grey;
                    break;
            }

            return fillColor;
        }

        /// <summary>
        /// Only Busy with no forwarding destination yields the "x" glyph; a forwarded line and
        /// every other state yield "v".
        /// </summary>
        public static string GetLineStatusGlyph(SPLineState linestate, Uri unconditionalForwardDest)
        {
            if (HaveForwardingDestination(unconditionalForwardDest))
            {
                return "v";
            }

            switch (linestate)
            {
                case SPLineState.Busy:
                    return "x";
                case SPLineState.Offline:
                case SPLineState.Online:
                case SPLineState.Unknown:
                case SPLineState.UnsupportedComm:
                case SPLineState.ReachedMaxCalls:
                default:
                    return "v";
            }
        }

        /// <summary>
        /// Voicemail is tested before generic forwarding because the voicemail URI is itself a
        /// non-empty destination and would otherwise be shown as forwarded to its path. For other
        /// destinations, LocalPath is inserted into the ForwardedTo format, so tel:+4612345 shows
        /// +4612345.
        /// </summary>
        public static string GetLineStateDescription(SPLineState lineState, Uri unconditionalForwardDest)
        {
            if (IsForwardedToVoicemail(unconditionalForwardDest))
            {
                return Resources.ForwardedToVoicemail;
            }

            if (HaveForwardingDestination(unconditionalForwardDest))
            {
                return string.Format(Resources.ForwardedTo, unconditionalForwardDest?.LocalPath ?? "");
            }

            // Unknown and other unlisted states give an empty description rather than fallback
            // text.
            string description;
            switch (lineState)
            {
                case SPLineState.Online:
                    description = Resources.PresenceStatusAvailableOnExtension;
                    break;
                case SPLineState.Offline:
                    description = Resources.PresenceStatusOffline;
                    break;
                case SPLineState.Busy:
                    description = Resources.PresenceStatusBusy;
                    break;
                default:
                    description = "";
                    break;
            }

            return description;
        }

        /// <summary>
        /// True only for a non-null URI that IsDestinationEmpty does not treat as an empty marker.
        /// </summary>
        private static bool HaveForwardingDestination(Uri destination)
        {
            if (destination == null)
            {
                return false;
            }

            return !IsDestinationEmpty(destination);
        }

        /// <summary>
        /// Turns a raw overflow destination string into display text. Empty markers and blank text
        /// become empty, absolute tel URIs show only their number part, and the voicemail URN shows
        /// the localized Voicemail word. Anything else, including text that cannot be parsed as a
        /// URI, is returned as given.
        /// </summary>
        public static string GetGroupOverflowDestinationDescription(string text)
        {
            if (text == null)
            {
                return "";
            }

            if (Uri.TryCreate(text, UriKind.RelativeOrAbsolute, out Uri uri))
            {
                if (IsDestinationEmpty(uri))
                {
                    return "";
                }

                // IsAbsoluteUri is checked first because reading Scheme on a relative Uri throws.
                if (uri.IsAbsoluteUri && uri.Scheme == "tel")
                {
                    return uri.LocalPath;
                }

                if (IsForwardedToVoicemail(uri))
                {
                    return Resources.Voicemail;
                }
            }

            return text;
        }

        /// <summary>
        /// Null counts as empty. Otherwise the URI's string form is compared case-insensitively
        /// against the empty tag, in its bare form and in its brace-wrapped form, and a blank
        /// string is treated as empty too.
        /// </summary>
        public static bool IsDestinationEmpty(Uri destination)
        {
            if (destination == null)
            {
                return true;
            }

            var forwardingDestination = destination.ToString();

            var isEmpty = "tag:welnolin.se,2017:empty".Equals(forwardingDestination, StringComparison.InvariantCultureIgnoreCase);

            if (isEmpty)
            {
                return true;
            }

            isEmpty = "{tag:welnolin.se,2017:empty}".Equals(forwardingDestination, StringComparison.InvariantCultureIgnoreCase);

            if (isEmpty)
            {
                return true;
            }

            isEmpty = string.IsNullOrWhiteSpace(forwardingDestination);

            return isEmpty;
        }

        /// <summary>
        /// Requires an exact, case-insensitive match against the voicemail URN; any other URI, or
        /// null, is not voicemail.
        /// </summary>
        private static bool IsForwardedToVoicemail(Uri destination)
        {
            if (destination == null)
            {
                return false;
            }

            var isVoicemail = "urn:x-welnolin:my:voicemail".Equals(destination.ToString(), StringComparison.InvariantCultureIgnoreCase);
            return isVoicemail;
        }

        /// <summary>
        /// Unlike GetPresenceStatusColor, Away and BeRightBack show Yellow here rather than Red,
        /// and there is no diversion input.
        /// </summary>
        public static SolidColorBrush GetTeamsAvailabilityColor(PresenceStatus availability)
        {
            switch (availability)
            {
                case PresenceStatus.Online:
                case PresenceStatus.AvailableOnExtension:
                    return Green;
                case PresenceStatus.BusyOnExtension:
                case PresenceStatus.Busy:
                case PresenceStatus.DoNotDisturb:
                    return Red;
                case PresenceStatus.Away:
                case PresenceStatus.BeRightBack:
                    return Yellow;

                case PresenceStatus.AlwaysOnline:
                case PresenceStatus.AlwaysAvailable:
                case PresenceStatus.Offline:
                case PresenceStatus.Unknown:
                default:
                    return Grey;
            }
        }

        /// <summary>
        /// Activity takes priority over availability: a meeting, call or presenting activity,
        /// matched case-insensitively, gives its busy text even when availability is Online. A null
        /// activity matches none of them. Otherwise availability picks the text, and any status not
        /// listed, including Offline and Unknown, shows the offline text.
        /// </summary>
        public static string GetTeamsDescription(PresenceStatus availability, string activity)
        {
            if (string.Equals(activity, "inameeting", StringComparison.InvariantCultureIgnoreCase))
            {
                return Resources.LyncAvailabilityBusyInAMeeting;
            }

            if (string.Equals(activity, "inacall", StringComparison.InvariantCultureIgnoreCase))
            {
                return Resources.LyncAvailabilityBusyInACall;
            }

            if (string.Equals(activity, "presenting", StringComparison.InvariantCultureIgnoreCase))
            {
                return Resources.LyncAvailabilityBusyPresenting;
            }

            switch (availability)
            {
                case PresenceStatus.Online:
                case PresenceStatus.AvailableOnExtension:
                    return Resources.PresenceStatusAvailableOnTeams;
                case PresenceStatus.Away:
                    return Resources.LyncAvailabilityAway;
                case PresenceStatus.BusyOnExtension:
                case PresenceStatus.Busy:
                    return Resources.LyncAvailabilityBusy;
                case PresenceStatus.DoNotDisturb:
                    return Resources.LyncAvailabilityDnd;
                case PresenceStatus.BeRightBack:
                    return Resources.LyncAvailabilityBrb;

                default:
                    return Resources.LyncAvailabilityOffline;
            }
        }
    }
}
