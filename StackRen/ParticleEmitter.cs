/*
 * Keeps a list of live particles that Update ages, accelerates by the settings' Force, moves and
 * spins, dropping each one that has outlived its own lifetime. New particles come from an initial
 * burst at construction, then either on a clock or by distance travelled. A positive EmissionTime
 * is seconds between emissions, re-jittered each time. A negative EmissionTime is the distance per
 * particle, counted in the ActorPosition setter. Each particle's lifetime, scales, speed and
 * direction are drawn once when it is emitted. Draw fades colour and scale from start to end by
 * the fraction of life used.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using StackGameSettings;

namespace StackRen
{
    /// <summary>
    /// Emits, moves and draws textured particles as a ParticleEmitterSettings asset describes.
    /// Emission follows ActorPosition; with an area, particles start anywhere over it.
    /// </summary>
    public class ParticleEmitter : IDisposable
    {
        class Particle
        {
            public Vector2 Position, Velocity;
            public float Age, LifeTime, StartScale, EndScale, Rotation;
        }

        /// <summary>
        /// The content manager every emitter loads its settings and texture with; the game hands
        /// it over once at start.
        /// </summary>
        public static ContentManager Content { get; set; }

        private static readonly Random _random = new Random();

        private ParticleEmitterSettings _settings;
        private Texture2D _texture;
        private Vector2 _origin;
        private BlendState _blendState;
        private Vector2 _position, _velocity;
        private Rectangle? _area;
        private Vector2 _areaOffset;
        private List<Particle> _particles = new List<Particle>();
        /// <summary>
        /// _emissionCounter holds the seconds (timed mode) or distance (distance mode) gathered
        /// since the last emission; _nextEmission is the current jittered interval in seconds.
        /// </summary>
        private float _emissionCounter, _nextEmission;

        public ParticleEmitter(string settings, Vector2 position, Vector2 velocity)
        {
            _settings = Content.Load<ParticleEmitterSettings>(settings);
            _texture = Content.Load<Texture2D>(_settings.Texture);
            // Sprites rotate and scale about the texture's centre; integer division drops the half
            // pixel of an odd size, e.g. a 17-pixel width gives 8.
            _origin = new Vector2(_texture.Width / 2, _texture.Height / 2);
            // Any BlendMode other than these three names, including null or a misspelling, falls
            // back to additive blending.
            _blendState = _settings.BlendMode == "AlphaBlend" ? BlendState.AlphaBlend :
                _settings.BlendMode == "NonPremultiplied" ? BlendState.NonPremultiplied :
                _settings.BlendMode == "Opaque" ? BlendState.Opaque : BlendState.Additive;
            _position = position;
            _velocity = velocity;
            _nextEmission = nextInterval();
            for (int i = 0; i < _settings.InitialBurst; i++)
            {
                emit();
            }
        }

        public ParticleEmitter(string settings, Vector2 position, Vector2 velocity, Rectangle area)
            : this(settings, position, velocity)
        {
            _area = area;
            // The area is stored relative to the emitter, so it travels with later ActorPosition
            // changes; e.g. an area at (100,50) with position (120,60) gives an offset of
            // (-20,-10).
            _areaOffset = new Vector2(area.X, area.Y) - position;
            // The chained constructor's burst ran before _area was set, so those particles all sat
            // at position; this spreads them over the area.
            foreach (Particle p in _particles)
            {
                p.Position = startPosition();
            }
        }

        /// <summary>
        /// Where the emitter is now; with a negative EmissionTime, each move of that distance
        /// emits one particle.
        /// </summary>
        public Vector2 ActorPosition
        {
            set
            {
                // With EmissionTime -10, a move of 25 units emits two particles and leaves 5 in
                // the counter. Particles emitted here start from the old position, because
                // _position changes only after the loop. The first move is measured from the
                // constructor's position.
                if (_settings.EmissionTime < 0)
                {
                    _emissionCounter += Vector2.Distance(_position, value);
                    while (_emissionCounter >= -_settings.EmissionTime)
                    {
                        _emissionCounter += _settings.EmissionTime;
                        emit();
                    }
                }
                _position = value;
            }
        }

        internal int ParticleCount
        {
            get { return _particles.Count; }
        }

        private static float randomised(float value, float randomness)
        {
            // Uniform in [value - randomness, value + randomness); a randomness of 0 gives value
            // exactly.
            return value + randomness * (float)(_random.NextDouble() * 2.0 - 1.0);
        }

        private float nextInterval()
        {
            // Scales EmissionTime by a factor in [1 - r, 1 + r); e.g. 0.5 s with randomness 0.2
            // gives 0.4 to 0.6 s. The 0.001 floor keeps Update's emission loop from spinning on a
            // zero or negative interval. In distance mode the result is not read.
            return Math.Max(0.001f, _settings.EmissionTime * (1.0f + randomised(0.0f, _settings.EmissionTimeRandomness)));
        }

        private Vector2 startPosition()
        {
            if (!_area.HasValue)
            {
                return _position;
            }
            // A uniform point in the area's rectangle, placed relative to the current emitter
            // position.
            return _position + _areaOffset + new Vector2((float)_random.NextDouble() * _area.Value.Width,
                (float)_random.NextDouble() * _area.Value.Height);
        }

        private void emit()
        {
            // The angle is in degrees, with 0 along +X; in screen space positive angles turn
            // towards +Y, which is down.
            float angle = MathHelper.ToRadians(randomised(_settings.StartingDirectionAngle, _settings.StartingDirectionAngleRandomness));
            float speed = randomised(_settings.StartingDirectionSpeed, _settings.StartingDirectionSpeedRandomness);
            // Velocity adds the emitter velocity given at construction, which nothing changes
            // later. Lifetime uses the same jitter and 0.001 s floor as the interval, which keeps
            // Age / LifeTime in Draw from dividing by zero. Rotation starts at 0.
            _particles.Add(new Particle
            {
                Position = startPosition(),
                Velocity = _velocity + speed * new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)),
                LifeTime = Math.Max(0.001f, (float)_settings.LifeTime.TotalSeconds * (1.0f + randomised(0.0f, _settings.LifeTimeRandomness))),
                StartScale = randomised(_settings.StartScaleValue, _settings.StartScaleValueRandomness),
                EndScale = randomised(_settings.EndScaleValue, _settings.EndScaleValueRandomness),
            });
        }

        public void Update(GameTime gameTime)
        {
            float seconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
            foreach (Particle p in _particles)
            {
                // Velocity is updated before position, so Force already affects the frame it is
                // applied in.
                p.Age += seconds;
                p.Velocity += _settings.Force * seconds;
                p.Position += p.Velocity * seconds;
                p.Rotation += _settings.RotationSpeed * seconds;
            }
            // Removal comes after moving and before emitting, so particles emitted this frame are
            // neither aged nor moved until the next Update.
            _particles.RemoveAll(p => p.Age >= p.LifeTime);
            // A zero EmissionTime gives no emission over time, only the initial burst.
            if (_settings.EmissionTime > 0)
            {
                _emissionCounter += seconds;
                // Several particles can come in one frame; e.g. a 0.01 s interval and a 0.033 s
                // frame emit three and carry 0.003 s. Each new interval is drawn before its
                // particle is emitted.
                while (_emissionCounter >= _nextEmission)
                {
                    _emissionCounter -= _nextEmission;
                    _nextEmission = nextInterval();
                    emit();
                }
            }
        }

        /// <summary>
        /// Draws inside the caller's begun SpriteBatch, switching to the settings' blend mode for
        /// the particles and back to the default after.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, GameTime gameTime)
        {
            // With no particles the caller's batch is left as it is, with no End/Begin pair spent.
            if (_particles.Count == 0)
            {
                return;
            }
            // Ending the batch flushes the caller's sprites under their own state first. The
            // caller must already have called Begin. On return the batch is in a default Begin
            // state, whatever settings the caller had used.
            spriteBatch.End();
            spriteBatch.Begin(SpriteSortMode.Deferred, _blendState);
            foreach (Particle p in _particles)
            {
                // life stays below 1 because Update already removed particles with Age >=
                // LifeTime; a particle 0.3 s into a 1.2 s life draws a quarter of the way from
                // start to end colour and scale.
                float life = p.Age / p.LifeTime;
                spriteBatch.Draw(_texture, p.Position, null, Color.Lerp(_settings.StartColor, _settings.EndColor, life),
                    p.Rotation, _origin, MathHelper.Lerp(p.StartScale, p.EndScale, life), SpriteEffects.None, 0.0f);
            }
            spriteBatch.End();
            spriteBatch.Begin();
        }

        public void Dispose()
        {
            // Only references are dropped; the texture came from Content.Load and is not disposed
            // here.
            _particles.Clear();
            _texture = null;
        }
    }
}
