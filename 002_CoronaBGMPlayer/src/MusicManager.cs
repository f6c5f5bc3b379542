/*
 * Drives background music as a set of tracks keyed by Id, each played through an IMusicPlayer
 * handle. Play and SetTrack choose a track and a start offset. Update is called once per tick: it
 * advances the position, asks the current track's Check whether to jump, and runs a cross-fade in
 * TrySwitch. A cross-fade may span several ticks, and while it does, _inTransition is set and the
 * pending JumpTo is held in _next. Stop resets every handle and the transition state but keeps the
 * current track and position. Public members take _lock, so ticks and control calls see consistent
 * state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace CoronaBGMPlayer
{
    public class MusicManager
    {
        /// <summary>
        /// Replaced as a whole by SetTracks, so readers of Tracks get an immutable snapshot.
        /// </summary>
        private ImmutableDictionary<string, Track> _tracks;
        private readonly object _lock = new();
        /// <summary>
        /// Handles for the playing track and, during a transition, the incoming one; _nextTrack is
        /// assigned together with _nextTrackHandle.
        /// </summary>
        private IMusicPlayerHandle? _currentTrackHandle;
        private IMusicPlayerHandle? _nextTrackHandle;
        private Track _currentTrack;
        private TimeSpan _currentTime = TimeSpan.Zero;
        private Track? _nextTrack;
        private bool _playing;
        private bool _inTransition;
        private JumpTo _next;

        public Lua Lua { get; }

        public IMusicPlayer MusicPlayer { get; }

        public ImmutableDictionary<string, Track> Tracks
        {
            get
            {
                lock (_lock)
                {
                    return _tracks;
                }
            }
        }

        public Track CurrentTrack
        {
            get
            {
                lock (_lock)
                {
                    return _currentTrack;
                }
            }
        }

        public TimeSpan CurrentPosition
        {
            get
            {
                lock (_lock)
                {
                    return _currentTime;
                }
            }
        }

        public bool Playing
        {
            get
            {
                lock (_lock)
                {
                    return _playing;
                }
            }
        }

        public MusicManager(Lua lua, IMusicPlayer musicPlayer, IEnumerable<Track> tracks)
        {
            Lua = lua;
            MusicPlayer = musicPlayer;
            // ToImmutableDictionary throws on two tracks with the same Id, and First throws on an
            // empty sequence, so at least one track is required.
            _tracks = tracks.ToImmutableDictionary(track => track.Id);
            _currentTrack = tracks.First();
        }

        public void SetTracks(IEnumerable<Track> tracks)
        {
            using var _ = new Locker(_lock);
            Stop();

            _tracks = tracks.ToImmutableDictionary(track => track.Id);
            // A failed lookup leaves _currentTrack null, and the next line replaces it with the
            // first new track; an Id that is still present keeps the selection across reloads.
            if (!_tracks.TryGetValue(_currentTrack.Id, out _currentTrack!))
            {
                _currentTrack = tracks.First();
            }
        }

        public void Play(in TimeSpan offset) => Play(CurrentTrack.Id, offset);

        public void Play(string trackId, in TimeSpan offset)
        {
            using var _ = new Locker(_lock);
            // SetTrack stops whatever is playing first, so only the new handle is live after Play.
            SetTrack(trackId, offset);
            _currentTrackHandle = MusicPlayer.Play(CurrentTrack.MusicId, offset, CurrentTrack.StartOffset, CurrentTrack.Length);
            // The position is read back from the handle rather than copied from offset.
            _currentTime = _currentTrackHandle.Position;
            _playing = true;
        }

        public void SetTrack(string trackId) => SetTrack(trackId, TimeSpan.Zero);

        public void SetTrack(string trackId, in TimeSpan offset)
        {
            using var _ = new Locker(_lock);
            Stop();

            // The indexer throws KeyNotFoundException for an unknown Id, after Stop has already
            // run.
            _currentTrack = Tracks[trackId];
            _currentTime = offset;
        }

        public void Update(TimeSpan deltaTime)
        {
            using var _ = new Locker(_lock);

            // The player is updated even while stopped, so it can still drop finished handles.
            MusicPlayer.Update(deltaTime);

            if (!Playing)
            {
                return;
            }

            _currentTime += deltaTime;

            if (_inTransition)
            {
                // The delays count down from the tick on which Check returned the jump. Example:
                // FadeOutDelay 2 s, TargetFadeInDelay 1 s and ticks of 0.5 s. The tick of the jump
                // and the next tick do nothing. The third tick starts the target. The fifth tick
                // fades out the current track and promotes the target.
                _next.FadeOutDelay -= deltaTime;
                _next.TargetFadeInDelay -= deltaTime;

                if (TrySwitch(_next))
                {
                    _inTransition = false;
                }

                return;
            }

            // Check is skipped while a transition runs and when no handle is playing.
            if (_currentTrackHandle is not null &&
                CurrentTrack.Check(_currentTime, deltaTime, Lua) is { } jumpData)
            {
                if (!TrySwitch(jumpData))
                {
                    _inTransition = true;
                    _next = jumpData;
                }
            }
        }

        public void Stop()
        {
            using var _ = new Locker(_lock);

            _playing = false;
            MusicPlayer.StopAll();
            _currentTrackHandle = null;
            _nextTrackHandle = null;
            _nextTrack = null;
            _inTransition = false;
        }

        private bool TrySwitch(in JumpTo jumpData)
        {
            // Once its fade-out has started, the handle is dropped, so a later call does not stop
            // it again.
            if (jumpData.FadeOutDelay.Ticks <= 0)
            {
                _currentTrackHandle?.Stop(jumpData.FadeOutDuration);
                _currentTrackHandle = null;
            }

            // The null check keeps repeated calls during a transition from starting the target
            // twice.
            if (jumpData.TargetFadeInDelay.Ticks <= 0 && _nextTrackHandle is null)
            {
                _nextTrack = Tracks[jumpData.TargetTrackId];
                _nextTrackHandle = MusicPlayer.Play(
                    _nextTrack.MusicId,
                    jumpData.TargetOffset,
                    _nextTrack.StartOffset,
                    _nextTrack.Length,
                    jumpData.TargetFadeInDuration);
            }

            // Promotion needs both halves done; the new position comes from the target handle, so
            // it reflects TargetOffset.
            if (_currentTrackHandle is null && _nextTrackHandle is not null)
            {
                if (_nextTrack is null)
                {
                    // _nextTrack and _nextTrackHandle are set and cleared together in this class,
                    // so reaching here breaks that pairing.
                    throw new InvalidOperationException();
                }

                _currentTrack = _nextTrack;
                _currentTrackHandle = _nextTrackHandle;
                _nextTrackHandle = null;
                _nextTrack = null;
                _currentTime = _currentTrackHandle.Position;

                return true;
            }

            return false;
        }
    }
}
