using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.Core.Offline;

/// <summary>Outcome of one pass over the offline sale queue.</summary>
public record SaleSyncResult(int Synced, int Remaining, bool ServerReachable, string? Error)
{
    public bool FullyDrained => Remaining == 0;
}

/// <summary>
/// Uploads the sales queued while offline, oldest first, each with the idempotency key it was
/// queued under so a retried upload is never recorded twice by the server.
/// </summary>
public class SaleSyncService
{
    private readonly SeldarixApiClient _api;
    private readonly OfflineStore _store;
    /// <summary>Two passes never upload the same queue at once.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SaleSyncService(SeldarixApiClient api, OfflineStore store)
    {
        _api = api;
        _store = store;
    }

    /// <summary>Raised after the server recorded a queued sale, with the transaction it created.</summary>
    public event Action<QueuedSale, PosTransaction>? SaleSynced;

    /// <summary>
    /// A sale the server recorded leaves the queue; a rejected one stays with its attempt and
    /// error recorded and the pass moves on. A network failure ends the pass with the server
    /// reported unreachable and the rest of the queue untouched. A rejected session also ends the
    /// pass, since no later upload could pass.
    /// </summary>
    public async Task<SaleSyncResult> DrainAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var synced = 0;
            string? error = null;
            foreach (var queued in _store.PendingSales())
            {
                CreateTransactionRequest? payload = null;
                try
                {
                    payload = JsonSerializer.Deserialize<CreateTransactionRequest>(queued.PayloadJson, ApiJson.Options);
                }
                catch (JsonException)
                {
                }

                if (payload == null)
                {
                    error = $"Offline sale {queued.OfflineRef} could not be read.";
                    _store.RecordAttempt(queued.Id, error);
                    continue;
                }

                try
                {
                    var transaction = await _api.CreateTransactionAsync(payload, queued.IdempotencyKey, ct)
                        .ConfigureAwait(false);
                    _store.RemoveQueued(queued.Id);
                    synced++;
                    SaleSynced?.Invoke(queued, transaction);
                }
                catch (SeldarixApiException ex)
                {
                    error = $"Offline sale {queued.OfflineRef} was not accepted: {ex.Message}";
                    _store.RecordAttempt(queued.Id, ex.Message);
                    if (ex.IsUnauthorized)
                    {
                        break;
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    _store.RecordAttempt(queued.Id, ex.Message);
                    return new SaleSyncResult(synced, _store.PendingCount(), false, ex.Message);
                }
            }

            return new SaleSyncResult(synced, _store.PendingCount(), true, error);
        }
        finally
        {
            _gate.Release();
        }
    }
}
