/*
 * Serialized shape of the blacklist file: a version number plus the recorded players.
 */
using System.Collections.Generic;

namespace TelvaRen.Features.Player
{
    internal sealed class PlayerBlacklistFile
    {
        public int version;
        public List<RecentPlayerRecord> players;
    }
}
