/*
 * Turns a server type name into a new instance of the matching WPObject subclass and stamps it
 * with its id. Names with no case return null, which WPObjectCollection.Add treats as an object to
 * ignore. Each instance gets its own logger, derived from the caller's and keyed by type and id.
 */
using Welnolin.LanbeNo.Monitoring;
using Welnolin.LanbeNo.Sessions;
using Welnolin.LanbeNo.Softphone;
using Welnolin.LanbeNo.Softphone.Rtp;
using Welnolin.LanbeNo.Telephony;

namespace Welnolin.LanbeNo
{
    static class WPObjectFactory
    {
        public static WPObject Create(LogWriter log, WPContext cx, string type, string id)
        {
            var obj = CreateInternal(log, cx, type, id);
            if (obj == null)
            {
                return null;
            }

            // ObjectId is assigned here, after construction, because the constructors receive only
            // the logger and the context.
            obj.ObjectId = id;
            return obj;
        }

        private static WPObject CreateInternal(LogWriter log, WPContext cx, string type, string id)
        {
            // The indexer key joins type and id with '#'; for type "SPLine" and id "7", the key is
            // "SPLine#7".
            log = log[type + "#" + id];
            // Matching is exact and case-sensitive, so "spline" falls through to the default case
            // and returns null.
            switch (type)
            {
            case "SPCall":
                return new SPCall(log, cx);
            case "SPCallParty":
                return new SPCallParty(log, cx);
            case "SPLine":
                return new SPLine(log, cx);
            case "SPRtpLine":
                return new SPRtpLine(log, cx);
            case "SPRtpProtocol":
                return new SPRtpProtocol(log, cx);
            // This is the one case where the server name differs from the class created:
            // "SPComponent" builds an SPSoftphone.
            case "SPComponent":
                return new SPSoftphone(log, cx);
            case "WPSession":
                return new WPSession(log, cx);
            case "MMonitor":
                return new MMonitor(log, cx);
            case "MMasterMonitor":
                return new MMasterMonitor(log, cx);
            case "MCallMonitor":
                return new MCallMonitor(log, cx);
            case "MCallSSMonitor":
                return new MCallSSMonitor(log, cx);
            case "MLineMonitor":
                return new MLineMonitor(log, cx);
            case "MLineSSMonitor":
                return new MLineSSMonitor(log, cx);
            case "MPresenceMonitor":
                return new MPresenceMonitor(log, cx);
            case "MPresenceSSMonitor":
                return new MPresenceSSMonitor(log, cx);
            case "MTGroupMonitor":
                return new MTGroupMonitor(log, cx);
            case "MTGroupSSMonitor":
                return new MTGroupSSMonitor(log, cx);
            case "TGroupMembership":
                return new TGroupMembership(log, cx);
            case "MDataObjectMonitor":
                return new MDataObjectMonitor(log, cx);
            case "MMWIMonitor":
                return new MMWIMonitor(log, cx);
            case "TGroupMember":
                return new TGroupMember(log, cx);
            case "TGroupStatus":
                return new TGroupStatus(log, cx);
            case "MUcwaStatus":
                return new MUcwaStatus(log, cx);
            case "MTelephonyDataStore":
                return new MTelephonyDataStore(log, cx);
            default:
                return null;
            }
        }
    }
}
