/*
 * Networking data types: the session role of the local game, and one player row holding a name, a
 * Steam ID and permission and presence flags.
 */
using Photon.Pun;

namespace BriraRex
{
    /// <summary>联网模式。</summary>
    internal enum NetMode
    {
        Unavailable,
        /// <summary>单机</summary>
        Single,
        /// <summary>房主</summary>
        Host,
        /// <summary>联机客户端且也装了本模组</summary>
        ClientModded,
        /// <summary>联机普通客户端（没装本模组）</summary>
        ClientVanilla,
    }

    internal struct PlayerEntry
    {
        internal string Name;
        internal string SteamId;
        internal bool Authorized;
        internal bool IsAuthor;
        internal bool Online;
        internal bool Blocked;
    }
}
