/*
 * Computes how far to lower a hero's renderer so a seated sprite rests near the floor. Place
 * measures the mesh renderer's bottom and adds Offset's result to the standing position.
 */
using GlobalEnums;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Cyrorix.Silksong.Core;
using Cyrorix.Silksong.Native;
using UnityEngine;

namespace Cyrorix.Silksong {
    // Lowers a hero's renderer toward the floor so the sprite bottom keeps a clearance
    // proportional to body height instead of standing in the air.
    internal static class GroundSitting {
        internal static float Offset(float floor, float spriteBottom, float bodyHeight) {
            if (!PartyMath.Finite(floor) || !PartyMath.Finite(bodyHeight) || bodyHeight <= 0f)
                return 0f;
            float measuredClearance = bodyHeight * 0.15f;
            if (!PartyMath.Finite(spriteBottom) || Mathf.Abs(floor - spriteBottom) > bodyHeight)
                return -measuredClearance;          // no usable sprite bottom: apply the full clearance
            // Example: floor 0, bottom 0.5, height 2 gives clearance 0.3 and raw 0 − 0.5 − 0.3 =
            // −0.8. That is within the −1.3 limit, so the hero drops 0.8. No path here raises the
            // hero.
            return Mathf.Clamp(floor - spriteBottom - measuredClearance, -0.65f * bodyHeight, 0f);
        }

        internal static Vector3 Place(HeroController hero, Vector3 standing, float floor, float bodyHeight) {
            MeshRenderer renderer = hero.GetComponent<MeshRenderer>();
            float bottom = renderer ? renderer.bounds.min.y : float.NaN;
            return standing + Vector3.up * Offset(floor, bottom, bodyHeight);
        }
    }
}
