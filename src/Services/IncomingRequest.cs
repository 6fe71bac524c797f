/*
 * Hands the UI's decision on an incoming control request back to whoever awaits the shared
 * completion source. Only the first Accept or Reject takes effect.
 */
namespace RenvoNex.Services;

/// <summary>Peer asking to control this machine (UI accepts or rejects).</summary>
public sealed class IncomingRequest
{
    private readonly TaskCompletionSource<(bool Ok, string Profile)> _tcs;

    public string RemoteId { get; }
    public string RemoteAlias { get; }

    public IncomingRequest(string remoteId, string remoteAlias, TaskCompletionSource<(bool Ok, string Profile)> tcs)
    {
        RemoteId = remoteId;
        RemoteAlias = remoteAlias;
        _tcs = tcs;
    }

    /// <summary>
    /// A blank profile becomes "Full Access"; any other profile is trimmed.
    /// </summary>
    public void Accept(string? profile = null) =>
        _tcs.TrySetResult((true, string.IsNullOrWhiteSpace(profile) ? "Full Access" : profile.Trim()));

    public void Reject() => _tcs.TrySetResult((false, string.Empty));
}
