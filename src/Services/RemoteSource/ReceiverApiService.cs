/*
 * Answers the iPad's search, resolve and BPM requests after checking the session token, and ties
 * every server token it hands out to the session generation it was issued under. HandleAsync reads
 * the generation, checks the token, dispatches by route, and maps library and video-source
 * exceptions to JSON error statuses. Search and resolve pass the tokens they registered to Keep,
 * which keeps a bounded oldest-first history for each kind of answer. Keep unregisters the tokens
 * it pushes out and any tokens from a stale generation. RevokeIssuedTokens drops every kept answer
 * of another generation, and _lock guards both lists.
 */
using System.Text.Json;
using StreamMixDisplay.Network;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Services.RemoteSource;

/// <summary>
/// The iPad's HTTP API on this PC's server: GET /search, /resolve and /bpm (README, "The iPad's
/// HTTP API"). Every request carries the announced session token as session_token. Media and
/// thumbnails are handed out as server tokens, answered as relative URLs ("/TOKEN"), kept within
/// AppConfig.ReceiverApi's retention bounds and revoked when the peer changes.
/// </summary>
internal sealed class ReceiverApiService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // The tokens handed out by one answer, with the session generation they were issued under.
    private sealed record Issued(int Generation, string? Deck, IReadOnlyList<string> Tokens);

    private readonly LocalVideoHttpServer _server;
    private readonly RemoteVideoPreparer _preparer;
    private readonly SessionTokenStore _sessionTokens;
    /// <summary>
    /// Null when no remote video source is given; /search then answers 503 source_unavailable
    /// whenever the local library is off.
    /// </summary>
    private readonly InvidiousVideoSource? _source;
    private readonly InvidiousInstanceManager? _instances;
    private readonly LocalVideoLibrary _library = new();
    private readonly LocalBpmCache _bpm = new();
    /// <summary>
    /// Guards _searches and _resolves; Keep and RevokeIssuedTokens hold it only while moving
    /// records, and they unregister tokens after leaving it.
    /// </summary>
    private readonly object _lock = new();
    // Oldest first.
    private readonly List<Issued> _searches = [];
    /// <summary>
    /// Resolve answers are bounded both per deck and in total, unlike searches, which are bounded
    /// by count only.
    /// </summary>
    private readonly List<Issued> _resolves = [];

    public ReceiverApiService(LocalVideoHttpServer server, RemoteVideoPreparer preparer, SessionTokenStore sessionTokens,
        InvidiousVideoSource? source, InvidiousInstanceManager? instances)
    {
        _server = server;
        _preparer = preparer;
        _sessionTokens = sessionTokens;
        _source = source;
        _instances = instances;
    }

    public async Task<ReceiverApiResponse> HandleAsync(string route, IReadOnlyDictionary<string, string> query, CancellationToken ct)
    {
        // The generation is read before the token, so a rotation in between can only make the
        // answer's tokens count as older, and those are revoked.
        int generation = _sessionTokens.CurrentGeneration;
        // A missing session_token is refused like a wrong one, and the check comes before routing,
        // so even an unknown route gets 403 first.
        if (!query.TryGetValue("session_token", out var token) || token != _sessionTokens.Current)
        {
            Log.Source.Notice($"receiver_api_refused route={route} reason=session_token");
            return Error(403, "invalid_session_token");
        }
        try
        {
            return route switch
            {
                "search" => await SearchAsync(query, generation, ct).ConfigureAwait(false),
                "resolve" => await ResolveAsync(query, generation, ct).ConfigureAwait(false),
                "bpm" => await BpmAsync(query, ct).ConfigureAwait(false),
                _ => Error(404, "unknown_route"),
            };
        }
        catch (LocalSearchException error)
        {
            // Not logged; the exception's reason picks between the two 503 codes.
            return Error(503, error.Kind == LocalSearchException.Reason.FolderNotSet ? "folder_not_set" : "folder_unreadable");
        }
        catch (VideoSourceException error)
        {
            Log.Source.Error($"receiver_api_fail route={route} {LogErrorFields.Fields(error)}");
            // A bad query or id counts as the client's fault (400); every other source failure is
            // 502, and both carry the kind in the body.
            return error.Kind is VideoSourceErrorKind.InvalidQuery or VideoSourceErrorKind.InvalidVideoId
                ? Error(400, "invalid_request", error.Kind)
                : Error(502, "video_source", error.Kind);
        }
    }

    // ---- /search?q=… ----

    private async Task<ReceiverApiResponse> SearchAsync(IReadOnlyDictionary<string, string> query, int generation, CancellationToken ct)
    {
        // A missing q becomes an empty string, and only its trimmed length is checked here.
        string q = query.GetValueOrDefault("q", "").Trim();
        if (q.Length > AppConfig.ReceiverApi.MaxQueryLength) return Error(400, "query_too_long");
        if (!LocalVideoLibrary.IsEnabled)
        {
            if (_source is null) return Error(503, "source_unavailable");
            // The PC panel starts the instance checks; a search from the iPad must reach a
            // checked instance too.
            _instances?.StartMonitoring();
            var found = await _source.SearchAsync(q, Log.NewOp(), ct).ConfigureAwait(false);
            // Remote results register no server tokens, so nothing goes through Keep; their
            // thumbnails are the source's own absolute URLs.
            return Ok(new
            {
                source = AppConfig.ReceiverApi.IPadSearchSourceYoutube,
                items = found.Select(v => new { id = v.VideoId, title = v.Title, author = v.Author, duration = (double?)v.LengthSeconds, thumbnail = v.ThumbnailUrl?.ToString() }),
            });
        }

        var entries = await _library.SearchAsync(q, ct).ConfigureAwait(false);
        // Thumbnails and durations that miss their own timeout or the search's total deadline are
        // answered as null; the files are still listed.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers the whole batch, while MetadataAsync adds a timeout per entry;
        // whichever fires first turns that value into null.
        deadline.CancelAfter(TimeSpan.FromSeconds(AppConfig.ReceiverApi.LocalMetadataDeadlineSeconds));
        // All entries are probed at once, and WhenAll keeps their order, so metadata[i] belongs to
        // entries[i].
        var metadata = await Task.WhenAll(entries.Select(entry => MetadataAsync(entry, deadline.Token))).ConfigureAwait(false);
        // Within swallows cancellation, so a cancelled request can only be noticed here, before
        // any thumbnail token is registered.
        ct.ThrowIfCancellationRequested();

        var tokens = new List<string>();
        // Register runs inside the lambda, but ToList runs it at once, so tokens is complete
        // before Keep sees it.
        var items = entries.Select((entry, i) =>
        {
            string? thumbnail = null;
            if (metadata[i].Thumbnail is { } path)
            {
                string t = _server.Register(path);
                tokens.Add(t);
                thumbnail = "/" + t;
            }
            return new { id = entry.Id, title = entry.Title, author = (string?)null, duration = metadata[i].Duration, thumbnail };
        }).ToList();
        // If the session rotated while the search ran, Keep has already unregistered these
        // thumbnail tokens, and the answer is refused.
        if (!Keep(new Issued(generation, null, tokens), _searches)) return Error(403, "invalid_session_token");
        return Ok(new { source = AppConfig.ReceiverApi.IPadSearchSourceLocalFiles, items });
    }

    private async Task<(string? Thumbnail, double? Duration)> MetadataAsync(LocalVideoEntry entry, CancellationToken deadline)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(deadline);
        timeout.CancelAfter(TimeSpan.FromSeconds(AppConfig.ReceiverApi.LocalMetadataTimeoutSeconds));
        // Thumbnail and duration start together under the same timeout and are awaited as a pair.
        var thumbnail = Within(_library.ThumbnailAsync(entry, timeout.Token), timeout.Token);
        var duration = Within(_library.DurationAsync(entry, timeout.Token), timeout.Token);
        return (await thumbnail.ConfigureAwait(false), await duration.ConfigureAwait(false));
    }

    private static async Task<T?> Within<T>(Task<T?> work, CancellationToken ct)
    {
        // WaitAsync stops waiting when ct fires even if the work ignores the token; cancellation
        // from either side yields default, which is null.
        try { return await work.WaitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return default; }
    }

    // ---- /resolve?id=…&deck=A|B ----

    private async Task<ReceiverApiResponse> ResolveAsync(IReadOnlyDictionary<string, string> query, int generation, CancellationToken ct)
    {
        string id = query.GetValueOrDefault("id", "");
        string deck = query.GetValueOrDefault("deck", "");
        if (id.Length == 0 || id.Length > AppConfig.ReceiverApi.MaxQueryLength) return Error(400, "invalid_id");
        // The deck must be exactly "A" or "B", case-sensitive, because it keys the per-deck
        // retention in Keep.
        if (deck is not ("A" or "B")) return Error(400, "invalid_deck");

        string title, kind;
        IReadOnlyList<string> tokens;
        string entryPath;
        if (LocalVideoLibrary.IsLocalId(id))
        {
            var entry = await _library.LookupAsync(id, ct).ConfigureAwait(false);
            // An unknown id and an entry without content both answer 404.
            if (entry?.Content is not { } content) return Error(404, "not_found");
            // The file is served only while it still has the content it was resolved with.
            var guard = new ServingVersionGuard(content);
            // The guard's StillServes is handed to the server with the path, binding the token to
            // the content seen at resolve time.
            entryPath = _server.Register(entry.FilePath, guard.StillServes);
            tokens = [entryPath];
            title = entry.Title;
            kind = "file";
        }
        else
        {
            // The preparer hands back a list of tokens, all kept for retention, while only
            // EntryPath becomes the answer's url.
            var prepared = await _preparer.PrepareAsync(id, _server.EnsureReady(), Log.NewOp(), ct).ConfigureAwait(false);
            tokens = prepared.Tokens;
            entryPath = prepared.EntryPath;
            title = prepared.Title;
            kind = prepared.Kind.ToLog();
        }
        // Retention is per deck, so resolving many videos on deck A never pushes out deck B's
        // answer until the total bound is passed.
        if (!Keep(new Issued(generation, deck, tokens), _resolves)) return Error(403, "invalid_session_token");
        return Ok(new { id, deck, title, kind, url = "/" + entryPath });
    }

    // ---- /bpm?id=… ----

    private async Task<ReceiverApiResponse> BpmAsync(IReadOnlyDictionary<string, string> query, CancellationToken ct)
    {
        string id = query.GetValueOrDefault("id", "");
        // Only local ids have a BPM here; a remote id or a missing one answers 400.
        if (!LocalVideoLibrary.IsLocalId(id)) return Error(400, "invalid_id");
        double wait = AppConfig.ReceiverApi.LocalBpmWaitSeconds;
        // Null means no analysis for this id can be joined, so one must be queued below.
        var outcome = _bpm.ExistingAsync(id, wait, ct);
        if (outcome is null)
        {
            // A remembered file that still serves is queued again without a folder lookup.
            if (_bpm.Remembered(id) is { } remembered
                && await _library.StillServesAsync(id, remembered.Path, remembered.Guardian, ct).ConfigureAwait(false))
            {
                outcome = _bpm.RequeueAsync(id, remembered.Path, wait, ct);
            }
            else
            {
                // A file that is not remembered, or no longer serves, is looked up again in the
                // folder.
                var entry = await _library.LookupAsync(id, ct).ConfigureAwait(false);
                if (entry is null) return Error(404, "not_found");
                outcome = _bpm.QueueAsync(entry, wait, ct);
            }
        }
        var result = await outcome.ConfigureAwait(false);
        // An answer not done within the wait is reported as pending with a poll interval, and the
        // iPad asks again.
        return result.IsDone
            ? Ok(new { id, status = "done", bpm = result.Bpm })
            : Ok(new { id, status = "pending", retry_after = AppConfig.ReceiverApi.LocalBpmPollSeconds });
    }

    // ---- issued tokens ----

    /// <summary>
    /// Keeps an answer's tokens within the retention bounds and unregisters those pushed out. Tokens
    /// issued under a generation that is no longer current are unregistered at once (false).
    /// </summary>
    private bool Keep(Issued issued, List<Issued> kept)
    {
        var dropped = new List<Issued>();
        bool current;
        lock (_lock)
        {
            // The generation is compared under _lock, so a rotation after the answer was built
            // still sends all its tokens to dropped.
            current = issued.Generation == _sessionTokens.CurrentGeneration;
            if (!current)
            {
                dropped.Add(issued);
            }
            else if (kept == _searches)
            {
                kept.Add(issued);
                while (kept.Count > AppConfig.ReceiverApi.SearchRetention) Take(kept, 0, dropped);
            }
            else
            {
                kept.Add(issued);
                // Worked case: if ResolveRetentionPerDeck were 2 and deck A held a1 and a2, adding
                // a3 removes a1, the first A record. The total bound then trims from the front,
                // whatever deck is there.
                while (kept.Count(r => r.Deck == issued.Deck) > AppConfig.ReceiverApi.ResolveRetentionPerDeck)
                    Take(kept, kept.FindIndex(r => r.Deck == issued.Deck), dropped);
                while (kept.Count > AppConfig.ReceiverApi.ResolveRetention) Take(kept, 0, dropped);
            }
        }
        // Unregistering runs outside the lock, so server calls never happen while _lock is held.
        Release(dropped);
        return current;
    }

    /// <summary>After a peer change: unregisters every token issued under another generation.</summary>
    public void RevokeIssuedTokens(int generation)
    {
        var dropped = new List<Issued>();
        lock (_lock)
        {
            foreach (var kept in new[] { _searches, _resolves })
            {
                // Collected with the same predicate that RemoveAll uses next, so the dropped
                // records match the removed ones exactly.
                dropped.AddRange(kept.Where(i => i.Generation != generation));
                kept.RemoveAll(i => i.Generation != generation);
            }
        }
        Release(dropped);
        // The count is of answers, not of tokens.
        if (dropped.Count > 0) Log.Source.Notice($"receiver_api_revoke answers={dropped.Count}");
    }

    private static void Take(List<Issued> kept, int index, List<Issued> dropped)
    {
        dropped.Add(kept[index]);
        kept.RemoveAt(index);
    }

    private void Release(List<Issued> dropped)
    {
        foreach (var issued in dropped)
            foreach (string token in issued.Tokens)
                _server.Unregister(token);
    }

    /// <summary>
    /// Bodies are UTF-8 JSON bytes whose property names appear as written in the anonymous objects.
    /// </summary>
    private static ReceiverApiResponse Ok(object body) => new(200, JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions));

    /// <summary>
    /// kind is written as null when absent, so every error body carries both fields.
    /// </summary>
    private static ReceiverApiResponse Error(int status, string error, VideoSourceErrorKind? kind = null)
        => new(status, JsonSerializer.SerializeToUtf8Bytes(new { error, kind = kind?.ToString() }, JsonOptions));
}
