/*
 * Holds one deck's state from the mix stream. Deck number, play and on-air flags, tempo, beat
 * position, pitch, title, artist and album go to and from JSON, while the other metadata fields
 * are marked JsonIgnore and skipped. The computed display properties re-read the current field
 * values on every get, so they follow the latest assignments without any refresh call.
 */
using System;
using System.Text.Json.Serialization;

namespace StreamMixDisplay.Models
{
    /// <summary>
    /// Represents the state of a single deck from the mix stream.
    /// </summary>
    public class DeckState
    {
        public DeckState(int deckNumber) => DeckNumber = deckNumber;

        [JsonPropertyName("deckNumber")]
        public int DeckNumber { get; set; }

        [JsonPropertyName("isPlaying")]
        public bool IsPlaying { get; set; }

        [JsonPropertyName("isOnAir")]
        public bool IsOnAir { get; set; }

        [JsonPropertyName("lastPlayingUpdate")]
        public DateTime? LastPlayingUpdate { get; set; }

        [JsonPropertyName("musicBPM")]
        public float MusicBPM { get; set; }

        [JsonPropertyName("beat")]
        public int Beat { get; set; }

        [JsonPropertyName("beatWithinBar")]
        public int BeatWithinBar { get; set; }

        /// <summary>
        /// Defaults to 1.0, so a deck whose pitch was never set reports PitchPercent 0 and formats
        /// as "+0.00%".
        /// </summary>
        [JsonPropertyName("pitchMultiplier")]
        public float PitchMultiplier { get; set; } = 1.0f;

        [JsonPropertyName("musicTitle")]
        public string MusicTitle { get; set; } = "";

        [JsonPropertyName("musicArtist")]
        public string MusicArtist { get; set; } = "";

        [JsonPropertyName("album")]
        public string Album { get; set; } = "";

        [JsonIgnore]
        public string Genre { get; set; } = "";

        [JsonIgnore]
        public string Key { get; set; } = "";

        [JsonIgnore]
        public string Label { get; set; } = "";

        [JsonIgnore]
        public string OriginalArtist { get; set; } = "";

        [JsonIgnore]
        public string Remixer { get; set; } = "";

        [JsonIgnore]
        public string Color { get; set; } = "";

        [JsonIgnore]
        public string Comment { get; set; } = "";

        [JsonIgnore]
        public string DateAdded { get; set; } = "";

        [JsonIgnore]
        public string RawMetadata { get; set; } = "";

        [JsonIgnore]
        public float Duration { get; set; }

        [JsonIgnore]
        public int BitRate { get; set; }

        [JsonIgnore]
        public int Rating { get; set; }

        [JsonIgnore]
        public int TempoMeta { get; set; }

        [JsonIgnore]
        public int Year { get; set; }

        [JsonIgnore]
        public int ArtworkId { get; set; }

        [JsonIgnore]
        public bool HasCues { get; set; }

        /// <summary>
        /// Divides TempoMeta by 100 in float arithmetic, e.g. 12850 gives 128.5; a zero TempoMeta
        /// gives 0.
        /// </summary>
        [JsonIgnore]
        public float OriginalBpm => TempoMeta / 100.0f;

        [JsonIgnore]
        public string DurationFormatted
        {
            get
            {
                // Zero and negative durations both show the placeholder instead of a time.
                if (Duration <= 0) return "--:--";
                // The cast truncates fractional seconds before splitting, e.g. 245.7 becomes 245
                // and formats as "4:05". Minutes never roll into hours, so 3725 gives "62:05".
                var mins = (int)Duration / 60;
                var secs = (int)Duration % 60;
                return $"{mins}:{secs:D2}";
            }
        }

        /// <summary>
        /// Converts the multiplier to a signed percentage, e.g. 1.035 gives about 3.5 and 0.98
        /// gives about -2.
        /// </summary>
        [JsonIgnore]
        public float PitchPercent => (PitchMultiplier - 1.0f) * 100.0f;

        /// <summary>
        /// Zero and positive values get an explicit plus sign, while negatives keep the minus from
        /// the number format, e.g. "-2.00%".
        /// </summary>
        [JsonIgnore]
        public string PitchPercentFormatted =>
            PitchPercent >= 0.0f
                ? $"+{PitchPercent:F2}%"
                : $"{PitchPercent:F2}%";

        [JsonIgnore]
        public string RatingStars
        {
            get
            {
                // Rating is used as a star count out of 5, e.g. 3 gives "★★★☆☆"; a value above 5
                // shows five full stars.
                if (Rating <= 0) return "";
                var stars = Math.Min(Rating, 5);
                return new string('★', stars) + new string('☆', 5 - stars);
            }
        }

        /// <summary>
        /// True when either the title or the artist is non-empty; an album alone does not count as
        /// track info.
        /// </summary>
        [JsonIgnore]
        public bool HasTrackInfo => !string.IsNullOrEmpty(MusicTitle) || !string.IsNullOrEmpty(MusicArtist);

        /// <summary>
        /// The most recent update time of this deck.
        /// </summary>
        [JsonIgnore]
        public DateTime LastUpdateTime { get; set; } = DateTime.UtcNow;
    }
}
