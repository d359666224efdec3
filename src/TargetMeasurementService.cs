using UnityEngine;

namespace Meterheim
{
    internal sealed class TargetMeasurementService
    {
        internal bool HasTarget { get; private set; }
        internal double HorizontalMeters { get; private set; }
        internal string TargetName { get; private set; } = "";

        /// <summary>
        /// Measures to the surface under the crosshair, which sits at the screen's centre: a ray
        /// from the main camera along its forward, up to maxRange metres. The setting being off,
        /// no local player, no main camera or no hit clears the target.
        /// </summary>
        internal void Sample(bool enabled, float maxRange)
        {
            Player player = Player.m_localPlayer;
            Camera camera = Camera.main;
            if (!enabled || !player || !camera)
            {
                Clear();
                return;
            }

            // Hits come in no set order. The nearest wins, except colliders on the player's own
            // object or below it, so the player never measures himself.
            RaycastHit nearest = default(RaycastHit);
            foreach (RaycastHit hit in Physics.RaycastAll(camera.transform.position, camera.transform.forward, maxRange))
            {
                if ((!nearest.collider || hit.distance < nearest.distance) && !IsPartOf(hit.collider.transform, player.transform))
                {
                    nearest = hit;
                }
            }
            if (!nearest.collider)
            {
                Clear();
                return;
            }
            HasTarget = true;
            // As for the tape, only X and Z count: the height between player and surface does not.
            HorizontalMeters = MeasurementEngine.Horizontal(player.transform.position, nearest.point);
            TargetName = nearest.collider.name;
        }

        internal void Clear()
        {
            HasTarget = false;
            HorizontalMeters = 0.0;
            TargetName = "";
        }

        private static bool IsPartOf(Transform part, Transform owner)
        {
            for (Transform current = part; current; current = current.parent)
            {
                if (current == owner)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
