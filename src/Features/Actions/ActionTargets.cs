using Photon.Pun;

namespace TelvaRen.Features.Actions
{
    /// <summary>
    /// Resolves what an action on a character is sent through.
    /// </summary>
    internal static class ActionTargets
    {
        /// <summary>
        /// The character's own PhotonView; null for a missing or destroyed character.
        /// </summary>
        public static PhotonView GetCharacterView(Character character)
        {
            if (!character || character.refs == null)
                return null;

            return character.refs.view ? character.refs.view : null;
        }
    }
}
