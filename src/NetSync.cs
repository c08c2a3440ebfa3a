/*
 * Carries the server's on/off sync state to clients over one routed RPC. Every machine registers
 * the handler when ZNet wakes, but only the server calls ServerUpdate from its update loop.
 * ServerUpdate sends a package holding the protocol version and CycleState.IsActive to everybody
 * every five seconds, or at once when the peer count rises. Clients keep the last accepted flag
 * and the time it arrived. RemoteActive turns false once no package has come for fifteen seconds,
 * so a client left without a recent state falls back to the game's own cycle. Reset clears the
 * previous session's state before Register runs on a new ZNet.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace RealTimeSync
{
    /// <summary>
    /// Synchro de l'état du cycle jour/nuit serveur -> clients, par un RPC routé dédié.
    /// Seul l'état (synchro active ou non) est transmis ; aucun paramètre de temps.
    /// </summary>
    internal static class NetSync
    {
        private const string RpcName = "RealTimeSync_State";
        private const int ProtocolVersion = 1;

        // L'état part périodiquement, et aussi dès qu'un nouveau client se connecte.
        private const float BroadcastInterval = 5f;

        // Sans paquet d'état pendant ce délai, on rend la main au monde vanilla.
        private const float RemoteTimeout = 15f;

        private static float _broadcastTimer;
        private static bool _remoteEnabled;
        /// <summary>
        /// Starts far in the past so RemoteActive is false before the first package arrives: at
        /// realtimeSinceStartup 0, 0 - (-1000) = 1000, well above the 15 s timeout.
        /// </summary>
        private static float _lastReceived = -1000f;
        private static bool _warnedVersion;
        private static int _lastPeerCount;

        /// <summary>Vrai si un serveur RealTimeSync est présent et qu'il annonce la synchro active.</summary>
        public static bool RemoteActive =>
            _remoteEnabled && Time.realtimeSinceStartup - _lastReceived < RemoteTimeout;

        public static void Reset()
        {
            _broadcastTimer = 0f;
            _remoteEnabled = false;
            _lastReceived = -1000f;
            _warnedVersion = false;
            _lastPeerCount = 0;
        }

        /// <summary>Appelé à chaque ZNet.Awake, tous modes confondus (hôte, dédié, client).</summary>
        public static void Register()
        {
            if (ZRoutedRpc.instance == null)
                return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcName, OnStateReceived);
        }

        /// <summary>Serveur uniquement : diffuse l'état toutes les BroadcastInterval secondes, et aussitôt qu'un client se connecte.</summary>
        public static void ServerUpdate(ZNet znet, float deltaTime)
        {
            int peers = znet.GetPeerConnections();
            // Only a rise counts as a new client. A drop just stores the lower count, so a later
            // reconnect is seen as a rise again.
            bool newPeers = peers > _lastPeerCount;
            _lastPeerCount = peers;

            if (peers == 0 || ZRoutedRpc.instance == null)
                return;

            _broadcastTimer -= deltaTime;
            // The timer counts down by real frame time. A newly joined peer bypasses the wait, so
            // it gets the state without spending up to five seconds on the vanilla cycle.
            if (_broadcastTimer > 0f && !newPeers)
                return;
            _broadcastTimer = BroadcastInterval;

            ZPackage pkg = new ZPackage();
            // OnStateReceived reads in this same order, int version first and then the bool, so
            // the two must change together.
            pkg.Write(ProtocolVersion);
            pkg.Write(CycleState.IsActive);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, pkg);
        }

        private static void OnStateReceived(long sender, ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            if (net == null || net.IsServer())
                return; // l'hôte et les serveurs dédiés sont chez eux

            // On n'accepte que l'état envoyé par le serveur.
            ZNetPeer server = net.GetServerPeer();
            // When no server peer is known, the sender is not checked.
            if (server != null && sender != server.m_uid)
                return;

            int version = pkg.ReadInt();
            if (version != ProtocolVersion)
            {
                if (!_warnedVersion)
                {
                    Plugin.Log.LogWarning("Version de RealTimeSync différente entre client et serveur (" +
                        version + " vs " + ProtocolVersion + "). Synchro désactivée côté client.");
                    _warnedVersion = true;
                }
                _remoteEnabled = false;
                return;
            }

            // Refreshing the arrival time here is what keeps RemoteActive true; a mismatched
            // version returns before this and leaves the time unchanged.
            _remoteEnabled = pkg.ReadBool();
            _lastReceived = Time.realtimeSinceStartup;
        }
    }
}
