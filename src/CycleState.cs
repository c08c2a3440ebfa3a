/*
 * Decides once per frame whether this machine runs the real-time cycle. The server follows its own
 * Enabled setting, a client follows NetSync.RemoteActive, and no ZNet means off. The per-frame
 * cache gives every patch in a frame the same answer. Invalidate forces a fresh read when ZNet
 * wakes or the setting changes.
 */
namespace RealTimeSync
{
    /// <summary>
    /// Indique si la synchro est en vigueur sur cette machine, en cache le temps d'une image.
    /// Sur le serveur, elle suit la configuration ; sur un client, l'état annoncé par le serveur.
    /// </summary>
    internal static class CycleState
    {
        private static bool _active;

        /// <summary>Vrai si cette machine a un cycle à faire respecter (hôte, serveur dédié ou client d'un serveur RealTimeSync).</summary>
        public static bool IsActive
        {
            get
            {
                int frame = UnityEngine.Time.frameCount;
                if (frame != _frame)
                {
                    _frame = frame;
                    ZNet net = ZNet.instance;
                    // Faux pour un client sans état récent du serveur : on rend la main
                    // au monde vanilla.
                    _active = net != null && (net.IsServer() ? Plugin.Enabled.Value : NetSync.RemoteActive);
                }
                return _active;
            }
        }

        /// <summary>
        /// Vrai si le cycle est régi ici et qu'aucun outil tiers n'a suspendu la synchro.
        /// </summary>
        public static bool EnforceVisuals => IsActive && !RealTimeSyncApi.IsSuspended;

        /// <summary>Force le recalcul au prochain accès.</summary>
        public static void Invalidate()
        {
            // Unity's frame count starts at 0 and only grows, so -1 never matches it and the next
            // read recomputes.
            _frame = -1;
        }

        // -1 si jamais lu : la première image compte, Time.frameCount y démarre à 0.
        private static int _frame = -1;
    }
}
