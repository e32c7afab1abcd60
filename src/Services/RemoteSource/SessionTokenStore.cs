using System.Security.Cryptography;

namespace StreamMixDisplay.Services.RemoteSource;

/// <summary>
/// The session token that the iPad must send with every receiver API request. It is announced in
/// source_endpoint and rotated on the UI thread when the peer changes, while the announce loop and
/// the HTTP handlers read it from other threads; token and generation are swapped as one pair.
/// </summary>
internal sealed class SessionTokenStore
{
    private sealed record State(string Token, int Generation);

    private State _state = new(NewToken(), 0);

    public string Current => Volatile.Read(ref _state).Token;

    public int CurrentGeneration => Volatile.Read(ref _state).Generation;

    public void Regenerate()
    {
        State current, next;
        do
        {
            current = Volatile.Read(ref _state);
            next = new State(NewToken(), current.Generation + 1);
        }
        while (Interlocked.CompareExchange(ref _state, next, current) != current);
    }

    // 128 random bits as lower-case hex, safe in a query string without escaping.
    private static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
}
