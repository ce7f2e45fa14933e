/*
 * Checks particle emitters against the settings loaded from the game's content, using the harness
 * only for content and a graphics device. A small helper steps a running total time so that each
 * Update sees a chosen elapsed time. Particle counts are compared with bounds derived from the
 * lifetime and emission settings.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StackGameSettings;
using StackGui;
using StackRen;
using Xunit;

namespace StackTests
{
    public class ParticleTests
    {
        /// <summary>
        /// Adds the step to the running total and returns both values, so consecutive calls model
        /// consecutive frames.
        /// </summary>
        private static GameTime step(ref TimeSpan total, double seconds)
        {
            TimeSpan elapsed = TimeSpan.FromSeconds(seconds);
            total += elapsed;
            return new GameTime(total, elapsed);
        }

        [Fact]
        public void TheSelectedMenuLineTwinklesAndItsParticlesDie()
        {
            GameHarness h = GameHarness.Start();
            h.Press(Buttons.Start);
            object menu = GameHarness.Field(h.Sequence, "_menu");
            // The first emitter in the main menu's list is taken as the twinkle on the highlighted
            // line.
            ParticleEmitter twinkle = ((List<ParticleEmitter>)GameHarness.Field(menu, "_particleEmitter"))[0];
            ParticleEmitterSettings settings = h.Game.Content.Load<ParticleEmitterSettings>("particleemitters/twinkle_particles");
            TimeSpan total = TimeSpan.Zero;
            twinkle.Update(step(ref total, 1.0));
            Assert.True(twinkle.ParticleCount > 0);

            // It keeps emitting, but no more particles live at once than one lifetime's emissions.
            double longestLife = settings.LifeTime.TotalSeconds * (1 + settings.LifeTimeRandomness);
            // The cap is the longest lifetime divided by the shortest gap between emissions, plus
            // one. For example, a 1.5 s life and a 0.08 s gap give 18.75, which truncates to 18,
            // so at most 19 particles.
            double shortestInterval = settings.EmissionTime * (1 - settings.EmissionTimeRandomness);
            for (int frame = 0; frame < 120; frame++)
            {
                twinkle.Update(step(ref total, 1.0 / 60));
            }
            // The 120 frames of 1/60 s add two seconds of emission after the first second.
            Assert.InRange(twinkle.ParticleCount, 1, (int)(longestLife / shortestInterval) + 1);
        }

        [Fact]
        public void AnAttackBurstAppearsAtOnceAndDiesOverItsLifetime()
        {
            GameHarness h = GameHarness.Start();
            ParticleEmitterSettings settings = h.Game.Content.Load<ParticleEmitterSettings>("particleemitters/spark_particles");
            // The constructor fires the initial burst at once, before any Update.
            ParticleEmitter sparks = new ParticleEmitter("particleemitters/spark_particles", new Vector2(100, 100), Vector2.Zero);
            Assert.Equal(settings.InitialBurst, sparks.ParticleCount);

            TimeSpan total = TimeSpan.Zero;
            // Half of the shortest possible lifetime passes, so no particle of the burst has died
            // yet.
            sparks.Update(step(ref total, settings.LifeTime.TotalSeconds * (1 - settings.LifeTimeRandomness) / 2));
            Assert.Equal(settings.InitialBurst, sparks.ParticleCount);

            SpriteBatch batch = new SpriteBatch(h.Game.GraphicsDevice);
            batch.Begin();
            // A zero-length step lets Draw run without advancing time.
            sparks.Draw(batch, step(ref total, 0));
            batch.End();

            // This step alone spans the longest possible lifetime, so every particle of the burst
            // has expired.
            sparks.Update(step(ref total, settings.LifeTime.TotalSeconds * (1 + settings.LifeTimeRandomness)));
            Assert.Equal(0, sparks.ParticleCount);
        }
    }
}
