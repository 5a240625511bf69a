/*
 * Serializable shape of the recent-players file: a version number plus player records.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace TelvaRen.Features.Player
{
    internal sealed class RecentPlayersFile
    {
        public int version;
        public List<RecentPlayerRecord> players;
    }
}
