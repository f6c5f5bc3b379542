/*
 * Ties an audio player, a MusicManager and a native state machine together behind properties that
 * send a PropertyChanged message only when a value really changes. Time comes from the player's
 * SamplesRead event. Each batch of samples becomes elapsed ticks for Update, which steps the state
 * machine, turns its mute flag into Playing, advances the manager and reports track, position and
 * player changes. One Lua instance is shared by the manager and the state machine. LoadXml and
 * SaveXml move tracks, music paths, unit weights and state machine settings between these objects
 * and an XML file.
 */
using ExtendedXmlSerializer;
using System;
using System.Linq;
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Threading;

namespace CoronaBGMPlayer
{
    public class Controller : IDisposable
    {
        protected readonly NAudioPlayer _player;
        protected readonly FSM _stateMachine;
        protected readonly MusicManager _manager;
        protected readonly Lua _lua = new Lua();
        private int _disposed;
        private readonly object _updateLock = new();
        /// <summary>
        /// The manager's starting track list, holding a single one-second placeholder track with id
        /// "null", used until real tracks are set.
        /// </summary>
        private static readonly Track[] NullTracks = new[]
        {
            new Track("null", "null", TimeSpan.Zero, TimeSpan.FromSeconds(1), 0, 0)
        };

        public Controller()
        {
            _player = new NAudioPlayer(44100, 2);
            _manager = new MusicManager(_lua, _player, NullTracks);
            _stateMachine = new FSM(_lua);
            // Raised from the state machine's pipe task when a client goes away. Going through the
            // property setter means SetTrack runs and a CurrentPosition message is sent if the
            // position was not already zero.
            _stateMachine.Disconnected += (_, _) => { CurrentPosition = TimeSpan.Zero; };
            // Counts interleaved samples over all channels, so one second here is 44100 × 2 =
            // 88200 samples.
            int samplesPerSecond = _player.WaveFormat.SampleRate * _player.WaveFormat.Channels;
            // Carries the part of a tick that did not divide evenly into the next callback, so
            // rounding does not make time drift.
            long previousRemainder = 0;
            _player.SamplesRead += (_, samplesRead) =>
            {
                // The audio thread can still fire after Dispose has released the state machine and
                // Lua, so updates stop once the flag is set; the lock lets a running batch finish first.
                lock (_updateLock)
                {
                    if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0)
                    {
                        return;
                    }
                    var remainder = Interlocked.Exchange(ref previousRemainder, 0);
                    // For example, 1000 samples give 1000 × 10,000,000 = 10,000,000,000
                    // tick-samples. Divided by 88200 that is 113378 full ticks, and the remainder
                    // of 60400 is added to the next batch.
                    long fullTicks = Math.DivRem(samplesRead * TimeSpan.TicksPerSecond + remainder, samplesPerSecond, out remainder);
                    Interlocked.Add(ref previousRemainder, remainder);
                    Update(TimeSpan.FromTicks(fullTicks));
                }
            };
        }

        public IEnumerable<Track> Tracks
        {
            get => _manager.Tracks.Values;
            set
            {
                // Read before the swap because replacing the tracks can change the current track,
                // and SetThenRaiseIfPropertyChanged only reports Tracks itself.
                string originalTrackId = CurrentTrackId;
                SetThenRaiseIfPropertyChanged(() => Tracks, () => _manager.SetTracks(value));
                RaiseIfPropertyChanged(originalTrackId, CurrentTrackId, nameof(CurrentTrackId));
            }
        }
        public ImmutableDictionary<string, string> Musics
        {
            get => _player.Musics;
            set => SetThenRaiseIfPropertyChanged(() => Musics, () => _player.Musics = value);
        }
        public bool Playing
        {
            get => _manager.Playing;
            // Starting play resumes from the manager's current position rather than from zero.
            set => SetThenRaiseIfPropertyChanged(() => Playing, value ? () => _manager.Play(_manager.CurrentPosition) : _manager.Stop);
        }
        public TimeSpan CurrentPosition
        {
            get => _manager.CurrentPosition;
            set
            {
                SetThenRaiseIfPropertyChanged(() => CurrentPosition, () => _manager.SetTrack(CurrentTrackId, value));
                // Playing is reported after every seek, whether it changed or not.
                RaisePropertyChanged(Playing, nameof(Playing));
            }
        }
        public string CurrentTrackId
        {
            get => _manager.CurrentTrack.Id;
            set
            {
                SetThenRaiseIfPropertyChanged(() => CurrentTrackId, () => _manager.SetTrack(value));
                RaisePropertyChanged(Playing, nameof(Playing));
            }
        }
        public string State
        {
            get => _stateMachine.State;
            set => SetThenRaiseIfPropertyChanged(() => State, () => _stateMachine.State = value);
        }
        public ImmutableDictionary<string, double> UnitWeights
        {
            get => _stateMachine.UnitWeights;
            set => SetThenRaiseIfPropertyChanged(() => UnitWeights, () => _stateMachine.UnitWeights = value);
        }
        public FsmConfig FsmConfig
        {
            get => _stateMachine.FsmConfig;
            set => SetThenRaiseIfPropertyChanged(() => FsmConfig, () => _stateMachine.FsmConfig = value);
        }
        public int CurrentPlayerIndex
        {
            get => _stateMachine.Player;
            set => SetThenRaiseIfPropertyChanged(() => CurrentPlayerIndex, () => _stateMachine.Player = value);
        }
        public float VolumeModifier
        {
            get => _player.VolumeModifier;
            set => SetThenRaiseIfPropertyChanged(() => VolumeModifier, () => _player.VolumeModifier = value);
        }
        public OutputDeviceConfig AudioOutputDeviceConfig
        {
            get => _player.Config;
            set => SetThenRaiseIfPropertyChanged(() => AudioOutputDeviceConfig, () => _player.Config = value);
        }

        /// <summary>
        /// The flag is set inside _updateLock, so a SamplesRead batch already running finishes
        /// before the state machine and Lua below are released.
        /// </summary>
        public virtual void Dispose()
        {
            lock (_updateLock)
            {
                Interlocked.Exchange(ref _disposed, 1);
            }
            _stateMachine.Dispose();
            _player.Dispose();
            _lua.Dispose();
            // Empties the static stream library that LoadXml may have filled from a PAK file.
            MusicStreamLibrary.ClearAll();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns nothing. It sends the property's current value as a PropertyChanged message.
        /// Unknown names are ignored, and a null value throws NotSupportedException.
        /// </summary>
        public void GetProperty(string name)
        {
            var property = GetType().GetProperty(name);
            if (property is null)
            {
                return;
            }
            var value = property.GetValue(this) ?? throw new NotSupportedException();
            RaisePropertyChanged(value, property.Name);
        }
        /// <summary>
        /// Unknown names are ignored. A value that does not fit the property's type makes
        /// reflection throw.
        /// </summary>
        public void SetProperty(string name, object value) => GetType().GetProperty(name)?.SetValue(this, value);

        /// <summary>
        /// If the load returns null, nothing changes. When the music map has a "-PAK-" entry, its
        /// value is a PAK file path, and the stream library is cleared before that file is loaded.
        /// Unit weights keep the state machine's existing key comparer. FsmConfig is only replaced
        /// when the file has one.
        /// </summary>
        public void LoadXml(string path)
        {
            var bgmData = XmlInterop.Load(path);
            if (bgmData == null)
            {
                return;
            }
            Tracks = bgmData.Tracks;
            Musics = bgmData.Musics.ToImmutableDictionary();
            if (Musics.ContainsKey("-PAK-"))
            {
                MusicStreamLibrary.ClearAll();
                MusicStreamLibrary.LoadFromPAKFile(Musics["-PAK-"]);
            }
            UnitWeights = bgmData.UnitWeights.ToImmutableDictionary(UnitWeights.KeyComparer);
            if (bgmData.FsmConfig is not null)
            {
                FsmConfig = bgmData.FsmConfig;
            }
        }
        public void SaveXml(string path)
        {
            // Copies the live state into mutable collections for serialising. UnitWeights keeps
            // its comparer.
            var bgmData = new BgmData
            {
                Tracks = _manager.Tracks.Values.ToList(),
                Musics = _player.Musics.ToDictionary(
                    kv => kv.Key,
                    kv => kv.Value
                ),
                UnitWeights = new Dictionary<string, double>(UnitWeights, UnitWeights.KeyComparer),
                FsmConfig = FsmConfig
            };
            XmlInterop.Save(path, bgmData);
        }

        /// <summary>
        /// Reads the property before and after running the setter, so a message is sent only if the
        /// getter's result differs. The name defaults to the calling property.
        /// </summary>
        protected void SetThenRaiseIfPropertyChanged<T>(Func<T> property, Action setter, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            var originalValue = property();
            setter();
            var newValue = property();
            RaiseIfPropertyChanged(originalValue, newValue, name);
        }
        protected void RaiseIfPropertyChanged<T>(T previous, T newValue, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            // previous must not be null. Types that do not override Equals, such as
            // ImmutableDictionary, compare by reference, so any new instance counts as a change.
            if (!previous!.Equals(newValue))
            {
                RaisePropertyChanged(newValue, name);
            }
        }
        protected void RaisePropertyChanged<T>(T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyMessage<T>(name!, value));
        public event EventHandler<IPropertyMessage>? PropertyChanged;

        /// <summary>
        /// Called from the audio thread under _updateLock. Track, position and player are
        /// snapshotted first so that changes made by the state machine and the manager in this step
        /// can be reported at the end.
        /// </summary>
        private void Update(TimeSpan elapsed)
        {
            var originalData = (CurrentTrackId, CurrentPosition, CurrentPlayerIndex);
            var originalState = State;
            var originalMute = _stateMachine.IsMuted;
            // Returns true when the machine's state differs from the snapshot taken just before.
            if (_stateMachine.Update(originalState))
            {
                RaisePropertyChanged(State, nameof(State));
            }
            if (originalMute != _stateMachine.IsMuted)
            {
                // A change in mute stops playback or resumes it from the current position. This
                // happens before _manager.Update, so the elapsed time is applied to the new play
                // state.
                Playing = !_stateMachine.IsMuted;
            }
            _manager.Update(elapsed);
            // With no subscribers the three comparisons are skipped.
            if (PropertyChanged is not null)
            {
                RaiseIfPropertyChanged(originalData.CurrentTrackId, CurrentTrackId, nameof(CurrentTrackId));
                RaiseIfPropertyChanged(originalData.CurrentPosition, CurrentPosition, nameof(CurrentPosition));
                RaiseIfPropertyChanged(originalData.CurrentPlayerIndex, CurrentPlayerIndex, nameof(CurrentPlayerIndex));
            }
        }
    }
}
