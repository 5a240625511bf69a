// Stand-in for Steamworks.NET: the avatar calls of SteamFriends and SteamUtils that the text chat's avatar cache
// makes. The stand-in has no avatar images: it answers "none yet" (handle 0).
namespace Steamworks
{
    public static partial class SteamFriends
    {
        public static int GetMediumFriendAvatar(CSteamID steamIDFriend) => 0;
    }

    public static partial class SteamUtils
    {
        public static bool GetImageSize(int iImage, out uint pnWidth, out uint pnHeight)
        {
            pnWidth = 0;
            pnHeight = 0;
            return false;
        }

        public static bool GetImageRGBA(int iImage, byte[] pubDest, int nDestBufferSize) => false;
    }
}
