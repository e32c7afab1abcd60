/*
 * Turns incoming OSC messages addressed to decks 1 to 4 into updates on per-deck DeckState objects
 * and forwards a partial snapshot of the changed deck through the UDP receiver. OscServerService
 * raises MessageReceived, which is handled by HandleOscMessage. That method parses the address,
 * range-checks the first argument with IsAcceptableArgument and hands it to ApplyOscUpdate.
 * ApplyOscUpdate mutates the deck under _deckLock, copies a subset of fields and sends that copy
 * after the lock is released. Server state changes are mirrored into the observable ServerState
 * property, on the UI dispatcher when one is set.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using StreamMixDisplay.Models;
using StreamMixDisplay.Network;
using StreamMixDisplay.Services;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.ViewModels
{
    public partial class OscViewModel : ObservableObject
    {
        /// <summary>
        /// The toolkit source generator turns this field into a public ServerState property that
        /// raises PropertyChanged when its value changes.
        /// </summary>
        [ObservableProperty]
        private ServerState _serverState;

        /// <summary>
        /// Raises MessageReceived and StateChanged, and is started and stopped through StartServer
        /// and StopServer.
        /// </summary>
        private readonly OscServerService _serverService;
        /// <summary>
        /// Receives the deck snapshot after each accepted update; ApplyOscUpdate uses a
        /// null-conditional call, so a null receiver just skips the send.
        /// </summary>
        private readonly UdpReceiver _udpReceiver;

        /// <summary>
        /// Assigned from outside after construction; while it is null, server state changes are
        /// written on whatever thread raised StateChanged.
        /// </summary>
        public DispatcherQueue Dispatcher { get; set; }

        // DECK STATE MANAGEMENT - One state per deck for complete isolation
        public Dictionary<int, DeckState> DeckStates { get; } = new()
        {
            { 1, new DeckState(1) },
            { 2, new DeckState(2) },
            { 3, new DeckState(3) },
            { 4, new DeckState(4) }
        };

        /// <summary>
        /// Guards every field write and the snapshot copy in ApplyOscUpdate, so a snapshot never
        /// mixes values from two concurrent updates of one deck.
        /// </summary>
        private readonly object _deckLock = new object();

        /// <summary>
        /// Subscribes to both service events here, so messages that arrive before StartServer
        /// returns are already routed through HandleOscMessage.
        /// </summary>
        public OscViewModel(OscServerService serverService, UdpReceiver udpReceiver)
        {
            _serverService = serverService;
            _udpReceiver = udpReceiver;

            _serverService.MessageReceived += HandleOscMessage;
            _serverService.StateChanged += (state) =>
            {
                // Dispatcher is read each time an event fires, so assigning it later takes effect
                // for the next state change.
                if (Dispatcher != null)
                    Dispatcher.TryEnqueue(() =>
                    {
                        // Runs on the UI thread, so bindings see PropertyChanged there; an
                        // exception is logged and written to the crash log instead of escaping the
                        // dispatcher callback.
                        try { ServerState = state; }
                        catch (Exception ex)
                        {
                            Log.App.Error("crash_unhandled source=ui_dispatch_osc_vm " + LogErrorFields.Fields(ex));
                            App.WriteCrashLog("UI dispatch (OscViewModel)", ex.ToString());
                        }
                    });
                else
                    ServerState = state;
            };

            Log.Osc.Notice("osc_vm_init decks=1-4");
        }

        /// <summary>
        /// A null config is passed straight to the service, which decides what it means.
        /// </summary>
        public void StartServer(ServerConfiguration? config = null)
        {
            _serverService.Start(config);
        }

        public void StopServer()
        {
            _serverService.Stop();
        }

        /// <summary>
        /// Runs on whichever thread raises MessageReceived, and it drops silently any message that
        /// fails a check; only a value-range failure gets a throttled error log line.
        /// </summary>
        private void HandleOscMessage(OscMessage message)
        {
            var rawAddr = message.Address.Value;
            // Empty entries are removed, so "/deck/2/bpm" and "deck//2/bpm/" both give
            // ["deck","2","bpm"].
            var parts = rawAddr.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // A message needs at least a deck number and a type segment, and the number must parse
            // to 1 through 4; "/deck/5/bpm" or "/deck/x/bpm" is rejected.
            if (parts.Length < 3 || parts[0] != "deck" || !int.TryParse(parts[1], out var deckNumber) || deckNumber < 1 || deckNumber > 4)
            {
                _ = LogThrottle.Gate("deck_msg_reject", 120);
                return;
            }

            // Only the first argument is ever used, so a message needs at least one.
            if (message.Arguments.Count == 0)
            {
                _ = LogThrottle.Gate("deck_msg_no_args", 120);
                return;
            }

            // Rejoins everything after the deck number, so "/deck/3/metadata/raw" yields
            // "metadata/raw", which matches the multi-segment case in ApplyOscUpdate.
            var messageType = string.Join("/", parts, 2, parts.Length - 2);
            var argument = message.Arguments[0];
            if (!IsAcceptableArgument(messageType, argument))
            {
                var gate = LogThrottle.Gate("osc_vm_value_range", 120);
                if (gate.HasValue)
                    Log.Osc.Error($"osc_parse_fail addr={Log.Sanitize(rawAddr, 64)} reason=value_range occurrences={gate}");
                return;
            }

            ApplyOscUpdate(deckNumber, messageType, argument);
        }

        /// <summary>
        /// Returns false only when the argument has the type the field uses and its value is
        /// outside the AppConfig.Osc bounds; wrong types and unlisted message types pass here, and
        /// ApplyOscUpdate then ignores wrong types.
        /// </summary>
        internal static bool IsAcceptableArgument(string messageType, OscArgument arg)
        {
            switch (messageType)
            {
                case "bpm":
                    // float.IsFinite rejects NaN and infinities before the inclusive bounds check,
                    // since NaN would otherwise fail both comparisons without being caught
                    // explicitly.
                    return arg is not OscArgument.FloatValue b || (float.IsFinite(b.Value) && b.Value >= AppConfig.Osc.BpmMin && b.Value <= AppConfig.Osc.BpmMax);
                case "pitchMultiplier":
                    return arg is not OscArgument.FloatValue p || (float.IsFinite(p.Value) && p.Value >= AppConfig.Osc.PitchMultiplierMin && p.Value <= AppConfig.Osc.PitchMultiplierMax);
                case "duration":
                    return arg is not OscArgument.FloatValue d || (float.IsFinite(d.Value) && d.Value >= AppConfig.Osc.DurationMin && d.Value <= AppConfig.Osc.DurationMax);
                case "rating":
                    // Rating is checked as an Int32 argument, and any other argument type passes.
                    return arg is not OscArgument.Int32Value r || (r.Value >= AppConfig.Osc.RatingMin && r.Value <= AppConfig.Osc.RatingMax);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Applies one field change to one deck, then sends a copy.
        /// </summary>
        private void ApplyOscUpdate(int deckNumber, string messageType, OscArgument arg)
        {
            // Keys 1 to 4 are filled in at construction, so for deck numbers that pass
            // HandleOscMessage this lookup finds the existing state.
            if (!DeckStates.TryGetValue(deckNumber, out var state))
            {
                state = new DeckState(deckNumber);
                DeckStates[deckNumber] = state;
            }

            // Assigned only on the path that reaches the send; the early return inside the lock
            // leaves the method before it is read.
            DeckState? copyForSend;
            lock (_deckLock)
            {
                var updated = false;
                // Update state based on message type
                switch (messageType)
                {
                    case "playing":
                        // Each case writes only when the argument has the expected OSC type; a
                        // mismatched type leaves updated false and the message counts as unknown.
                        if (arg is OscArgument.Int32Value playingVal)
                        {
                            // Only exactly 1 means true; 0, 2 or -1 all set false. onAir and
                            // hasCues use the same rule.
                            state.IsPlaying = playingVal.Value == 1;
                            // Only play-state messages stamp this time, separately from
                            // LastUpdateTime, which any accepted field sets.
                            state.LastPlayingUpdate = DateTime.UtcNow;
                            updated = true;
                        }
                        break;
                    case "onAir":
                        if (arg is OscArgument.Int32Value onAirVal)
                        {
                            state.IsOnAir = onAirVal.Value == 1;
                            updated = true;
                        }
                        break;
                    case "bpm":
                        if (arg is OscArgument.FloatValue bpmVal)
                        {
                            state.MusicBPM = bpmVal.Value;
                            updated = true;
                        }
                        break;
                    case "beat":
                        if (arg is OscArgument.Int32Value beatVal)
                        {
                            state.Beat = beatVal.Value;
                            updated = true;
                        }
                        break;
                    case "beatWithinBar":
                        if (arg is OscArgument.Int32Value beatWithinBarVal)
                        {
                            state.BeatWithinBar = beatWithinBarVal.Value;
                            updated = true;
                        }
                        break;
                    case "pitchMultiplier":
                        if (arg is OscArgument.FloatValue pitchVal)
                        {
                            state.PitchMultiplier = pitchVal.Value;
                            updated = true;
                        }
                        break;
                    case "title":
                        if (arg is OscArgument.StringValue titleVal)
                        {
                            state.MusicTitle = titleVal.Value;
                            updated = true;
                        }
                        break;
                    case "artist":
                        if (arg is OscArgument.StringValue artistVal)
                        {
                            state.MusicArtist = artistVal.Value;
                            updated = true;
                        }
                        break;
                    case "album":
                        if (arg is OscArgument.StringValue albumVal)
                        {
                            state.Album = albumVal.Value;
                            updated = true;
                        }
                        break;
                    case "genre":
                        if (arg is OscArgument.StringValue genreVal)
                        {
                            state.Genre = genreVal.Value;
                            updated = true;
                        }
                        break;
                    case "key":
                        if (arg is OscArgument.StringValue keyVal)
                        {
                            state.Key = keyVal.Value;
                            updated = true;
                        }
                        break;
                    case "label":
                        if (arg is OscArgument.StringValue labelVal)
                        {
                            state.Label = labelVal.Value;
                            updated = true;
                        }
                        break;
                    case "originalArtist":
                        if (arg is OscArgument.StringValue originalArtistVal)
                        {
                            state.OriginalArtist = originalArtistVal.Value;
                            updated = true;
                        }
                        break;
                    case "remixer":
                        if (arg is OscArgument.StringValue remixerVal)
                        {
                            state.Remixer = remixerVal.Value;
                            updated = true;
                        }
                        break;
                    case "color":
                        if (arg is OscArgument.StringValue colorVal)
                        {
                            state.Color = colorVal.Value;
                            updated = true;
                        }
                        break;
                    case "comment":
                        if (arg is OscArgument.StringValue commentVal)
                        {
                            state.Comment = commentVal.Value;
                            updated = true;
                        }
                        break;
                    case "dateAdded":
                        if (arg is OscArgument.StringValue dateAddedVal)
                        {
                            state.DateAdded = dateAddedVal.Value;
                            updated = true;
                        }
                        break;
                    case "duration":
                        if (arg is OscArgument.FloatValue durationVal)
                        {
                            state.Duration = durationVal.Value;
                            updated = true;
                        }
                        break;
                    case "bitRate":
                        if (arg is OscArgument.Int32Value bitRateVal)
                        {
                            state.BitRate = bitRateVal.Value;
                            updated = true;
                        }
                        break;
                    case "rating":
                        if (arg is OscArgument.Int32Value ratingVal)
                        {
                            state.Rating = ratingVal.Value;
                            updated = true;
                        }
                        break;
                    case "tempoMeta":
                        if (arg is OscArgument.Int32Value tempoMetaVal)
                        {
                            state.TempoMeta = tempoMetaVal.Value;
                            updated = true;
                        }
                        break;
                    case "year":
                        if (arg is OscArgument.Int32Value yearVal)
                        {
                            state.Year = yearVal.Value;
                            updated = true;
                        }
                        break;
                    case "artworkId":
                        if (arg is OscArgument.Int32Value artworkIdVal)
                        {
                            state.ArtworkId = artworkIdVal.Value;
                            updated = true;
                        }
                        break;
                    case "hasCues":
                        if (arg is OscArgument.Int32Value hasCuesVal)
                        {
                            state.HasCues = hasCuesVal.Value == 1;
                            updated = true;
                        }
                        break;
                    // The type string here contains a slash because HandleOscMessage joins the
                    // address segments after the deck number.
                    case "metadata/raw":
                        if (arg is OscArgument.StringValue rawMetadataVal)
                        {
                            state.RawMetadata = rawMetadataVal.Value;
                            updated = true;
                        }
                        break;
                    default:
                        break;
                }

                // Unknown types and type mismatches return here inside the lock, so nothing is
                // timestamped or sent.
                if (!updated)
                {
                    _ = LogThrottle.Gate("deck_update_unknown", 120);
                    return;
                }

                // UTC time of the most recent accepted field change of any kind for this deck.
                state.LastUpdateTime = DateTime.UtcNow;

                // The copy is a new object built inside the lock, so it is not changed by later
                // updates to the live state; it carries only these six fields plus the deck
                // number.
                copyForSend = new DeckState(state.DeckNumber)
                {
                    IsPlaying = state.IsPlaying,
                    IsOnAir = state.IsOnAir,
                    MusicBPM = state.MusicBPM,
                    MusicTitle = state.MusicTitle,
                    MusicArtist = state.MusicArtist,
                    Duration = state.Duration
                };
            }

            _ = LogThrottle.Gate($"deck_update_{deckNumber}", 100);
            _ = LogThrottle.Gate($"osc_deck_send_{deckNumber}", 100);
            // Called outside the lock, so a slow send does not block other updates, and it
            // receives the copy rather than the shared state object.
            _udpReceiver?.SendDeckState(copyForSend);
        }
    }
}
