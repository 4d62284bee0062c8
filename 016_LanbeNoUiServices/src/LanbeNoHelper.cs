/*
 * Maps a call party to a call direction by its origin: for a locally originated party the party's
 * own direction is flipped, for a remote one it is kept, and any other origin gives None.
 */
using System;

using Welnolin.LanbeNo.Softphone;

namespace LanbeNo.Ui.Services
{
    public static class LanbeNoHelper
    {
        public static SPCallDirection DirectionFromSpCallParty(SPCallParty party)
        {
            if (party == null)
            {
                throw new ArgumentNullException(nameof(party));
            }

            switch (party.Origin)
            {
                case SPCallOrigin.Local:
                    // A Local party marked Inbound yields Outbound, and any other direction yields
                    // Inbound.
                    return party.Direction == SPCallDirection.Inbound ? SPCallDirection.Outbound : SPCallDirection.Inbound;

                case SPCallOrigin.Remote:
                    return party.Direction == SPCallDirection.Inbound ? SPCallDirection.Inbound : SPCallDirection.Outbound;

                default:
                    return SPCallDirection.None;
            }
        }
    }
}
