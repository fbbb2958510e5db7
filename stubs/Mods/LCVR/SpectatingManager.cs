// Stand-in for the LCVR mod: its spectating manager (the dead player's fog and light, the spectated
// player cycled by the triggers, the spectator's teleport), following the local player's death and revive.
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace LCVR.Managers
{
    public class SpectatingManager : MonoBehaviour
    {
        /// <summary>Fog over the spectator's view, and the spectator's own light.</summary>
        public bool FogEnabled = true, LightEnabled;
        public PlayerControllerB SpectatedPlayer { get; private set; }
        bool _dead;

        static PlayerControllerB Local => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        /// <summary>Death and revive, as the game sets the local player's isPlayerDead.</summary>
        void Update()
        {
            var me = Local;
            if (me == null || me.isPlayerDead == _dead) return;
            _dead = me.isPlayerDead;
            if (_dead) PlayerDeath(); else PlayerRevive();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void ToggleFog(bool? enable = null) { FogEnabled = enable ?? !FogEnabled; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void ToggleLights(bool? enable = null) { LightEnabled = enable ?? !LightEnabled; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StopSpectatingPlayer() { SpectatedPlayer = null; }

        /// <summary>Moves the (dead) local player, that is the spectator's view, to that place.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TeleportLocalPlayer(Vector3 position, bool inFactory, bool inElevator, bool inHangar)
        {
            if (Local != null) Local.transform.position = position;
        }

        /// <summary>On death the view follows the first living player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void PlayerDeath() { SpectatedPlayer = Living().FirstOrDefault(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void PlayerRevive()
        {
            StopSpectatingPlayer();
            ToggleFog(true);
            ToggleLights(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSpectatePrevious() { Spectate(-1); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSpectateNext() { Spectate(1); }

        /// <summary>The other living players, one step back or forth from the spectated one.</summary>
        void Spectate(int step)
        {
            var all = Living();
            if (all.Length == 0) { SpectatedPlayer = null; return; }
            int i = System.Array.IndexOf(all, SpectatedPlayer);
            SpectatedPlayer = all[i < 0 ? (step > 0 ? 0 : all.Length - 1) : (i + step + all.Length) % all.Length];
        }

        static PlayerControllerB[] Living() => FindObjectsOfType<PlayerControllerB>()
            .Where(p => p != Local && p.isPlayerControlled && !p.isPlayerDead).ToArray();
    }
}
