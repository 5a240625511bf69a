// Stand-in for Steamworks.NET: ids of Steam users and lobbies. The host (GameHost lines, tests) fills what Steam knows.
namespace Steamworks
{
    public partial struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id) => m_SteamID = id;

        public static readonly CSteamID Nil = default;

        public bool IsValid() => m_SteamID != 0;
        public override string ToString() => m_SteamID.ToString();
    }
}
