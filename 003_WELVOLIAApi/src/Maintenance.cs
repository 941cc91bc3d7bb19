namespace WELVOLIA.Api;

/// <summary>
/// Bakım modu: API isteklerini sayar; geri yükleme başlarken yeni istekler 503 alır ve süren
/// istekler bitene kadar beklenir.
/// </summary>
public sealed class Maintenance
{
    private int _inFlight;
    private volatile bool _restoring;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public bool Restoring => _restoring;

    public void Enter() => Interlocked.Increment(ref _inFlight);
    public void Leave() => Interlocked.Decrement(ref _inFlight);

    /// <summary>
    /// Starts maintenance and waits (at most a minute) until only the caller's own request is in
    /// flight. Must be paired with <see cref="EndRestore"/>.
    /// </summary>
    public async Task BeginRestoreAsync(CancellationToken ct)
    {
        if (!await _gate.WaitAsync(TimeSpan.Zero, ct))
            throw new InvalidOperationException("Şu anda başka bir geri yükleme sürüyor.");
        _restoring = true;
        var until = DateTime.UtcNow.AddMinutes(1);
        while (Volatile.Read(ref _inFlight) > 1 && DateTime.UtcNow < until)
            await Task.Delay(100, CancellationToken.None);
    }

    public void EndRestore()
    {
        _restoring = false;
        _gate.Release();
    }
}
