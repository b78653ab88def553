/*
 * Draws silk dust that streams from donor positions into the 'Hornet' sprite under "Death Silk".
 * The constructor clones the scene's silk dust system under the sequence object, clears it, and
 * switches off emission and the motion modules, so particles come only from Emit. Each frame
 * Follow steers live particles to the sprite's centre and, while drawing, signals a burst at most
 * every 0.12 s. The caller then calls Emit, and Pause or Dispose halt or destroy the clone.
 */
using System;
using GlobalEnums;
using HutongGames.PlayMaker;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native
{
    // Weaver-silk creation effect with the donor Bind sprite attached to its real
    // travel target; it deliberately does not replace or inherit Hornet's animation/materials.
    internal sealed class SilkFinaleParticles : IDisposable
    {
        private readonly ParticleSystem effect; private readonly Renderer hornet; private float nextBurst;
        /// <summary>
        /// Reused read buffer; its length also caps the clone's maxParticles.
        /// </summary>
        private readonly ParticleSystem.Particle[] particles = new ParticleSystem.Particle[96];
        internal SilkFinaleParticles(HutongGames.PlayMaker.Fsm sequence)
        {
            Transform group = sequence.GameObject.transform.Find("Death Silk");
            Transform sprite = group ? group.Find("Hornet") : null;
            hornet = sprite ? sprite.GetComponent<Renderer>() : null;
            Transform source = group ? group.Find("Head Gout 1/Strands/Pt SilkDust") : null;
            ParticleSystem prefab = source ? source.GetComponent<ParticleSystem>() : null;
            // Fails before instantiating anything when either scene object is missing.
            if (!prefab || !hornet) throw new InvalidOperationException("The scene's silk dust or Bind sprite is unavailable.");
            effect = UnityEngine.Object.Instantiate(prefab, sequence.GameObject.transform); effect.name = "Cyrorix.Bind Silk Dust";
            try
            {
                // Clears any particles copied from the prefab and resets scale under the new
                // parent.
                effect.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); effect.transform.localScale = Vector3.one;
                ParticleSystem.MainModule main = effect.main; main.simulationSpace = ParticleSystemSimulationSpace.World; main.simulationSpeed = 1;
                main.gravityModifier = 0; main.loop = true; main.maxParticles = particles.Length;
                // With emission and these modules off, only Follow's velocities move particles.
                ParticleSystem.EmissionModule emission = effect.emission; emission.enabled = false;
                ParticleSystem.VelocityOverLifetimeModule velocity = effect.velocityOverLifetime; velocity.enabled = false;
                ParticleSystem.ForceOverLifetimeModule force = effect.forceOverLifetime; force.enabled = false;
                ParticleSystem.NoiseModule noise = effect.noise; noise.enabled = false;
                ParticleSystem.LimitVelocityOverLifetimeModule limit = effect.limitVelocityOverLifetime; limit.enabled = false;
                effect.gameObject.SetActive(true); effect.Play(false);
            }
            catch { Dispose(); throw; }
        }
        internal bool Follow(float delta, bool drawing)
        {
            if (!effect || !hornet) return false;
            if (effect.isPaused) effect.Play(false);
            int count = effect.GetParticles(particles); Vector3 center = hornet.bounds.center;
            for (int i = 0; i < count; ++i)
                particles[i].velocity = (center - particles[i].position) / Mathf.Max(.035f, particles[i].remainingLifetime);
            if (count > 0) effect.SetParticles(particles, count);
            if (!drawing || !hornet.enabled || !hornet.gameObject.activeInHierarchy) return false;
            // Delta is clamped to 0–0.1 s; the first qualifying call fires at once, since
            // nextBurst starts at zero.
            nextBurst -= Mathf.Clamp(delta, 0, .1f); if (nextBurst > 0) return false; nextBurst = .12f; return true;
        }
        internal void Emit(Vector3 donor)
        {
            // Starts 0.35 units above the donor, with a velocity that covers the distance in
            // exactly the 0.42 s lifetime.
            Bounds target = hornet.bounds; Vector3 hame = target.center, start = donor + Vector3.up * .35f;
            ParticleSystem.EmitParams p = new ParticleSystem.EmitParams { position = start,
                velocity = (hame - start) / .42f, startLifetime = .42f, applyShapeToPosition = false };
            effect.Emit(p, 3);
        }
        internal void Pause()
        { if (effect && effect.isPlaying) effect.Pause(false); }
        public void Dispose() { if (effect) UnityEngine.Object.Destroy(effect.gameObject); }
    }
}
