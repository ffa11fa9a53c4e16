/*
 * Runs queued items through subclass processing on background tasks, with a semaphore limiting how
 * many run at once. Add writes to an unbounded channel, and one worker loop takes a slot per item
 * and hands it to EnqueueAsync. EnqueueAsync registers the item's hash as in flight before
 * processing, so a second request for the same hash is dropped or made to wait. Disposal completes
 * the channel, waits briefly for the worker, then cancels.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using RenriLia.RenriLia;
using Vintagestory.API.Common;

namespace RenriLia.VoxelSpriteRenderer
{
    public abstract class ChunkAsyncProcessor<T> : IAsyncDisposable
    {
        protected abstract string ProcessName { get; }
        protected ChunkAsyncProcessor(int maxConcurrent)
        {
            _processingThrottle = new SemaphoreSlim(maxConcurrent);
            _worker             = Task.Run(() => RunWorkerAsync(_cts.Token));
        }
        public void Add(T item)
        {
            // The channel is unbounded, so TryWrite fails only after the writer is completed,
            // which DisposeAsyncCore does.
            if (!_channel.Writer.TryWrite(item))
            {
                throw new InvalidOperationException("[WorkerChannel] Tried adding to a complete or full channel");
            }
        }

        private async Task RunWorkerAsync(CancellationToken ct)
        {
            try
            {
                // Reading takes no token, so the loop ends only once the channel is completed and
                // drained; the token cancels only the wait for a slot.
                await foreach (var item in _channel.Reader.ReadAllAsync(CancellationToken.None))
                {
                    // The slot taken here is handed to EnqueueAsync, which releases it when the
                    // item finishes or is dropped as a duplicate.
                    await _processingThrottle.WaitAsync(ct);
                    var itemHash = GetItemHash(item);


                    var processId = GetItemProcessId(item);
                    // Not awaited, so the loop moves on to the next item while this one runs.
                    _ = Task.Run(()=>EnqueueAsync(item, itemHash, processId, ct));
                }
            }
            catch (OperationCanceledException)
            {
                // expected on shutdown
            }
            catch (Exception e)
            {
                RenriLiaModSystem.Instance.Log(EnumLogType.Warning, $"[ChannelProcessor] {ProcessName} worker threw an {e.GetType()} exception!\n{e.Message}");
            }
            finally
            {
                // Waits for the items registered as in flight at this moment, so the worker task
                // ends only after their processing.
                await Task.WhenAll(
                    from v in _inFlight.Values 
                    select v.TCS.Task 
                    into t where t != null
                    select t
                );
            }
        }

        private async Task EnqueueAsync(T item,int itemHash, int processID, CancellationToken ct)
        {
            // RunContinuationsAsynchronously keeps waiting requests from running inline inside
            // SetResult in the finally block.
            var processTCS = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // TryAdd on the hash decides which of several concurrent requests for one item gets to
            // process it.
            if (_inFlight.TryAdd(itemHash, (processID, processTCS)))
            {
                try
                {
                    await ProcessItemAsync(item, ct);
                }
                catch (OperationCanceledException)
                {
                    // Drop mesh generation silently
                }
                catch (Exception e)
                {
                    RenriLiaModSystem.Instance.Log(EnumLogType.Warning, $"[ChannelProcessor] {ProcessName} processing threw an {e.GetType()} exception for item hash {GetItemHash(item)}!\n{e.Message}");
                }
                finally
                {
                    // The hash is removed before SetResult, so a waiter that resumes finds it free
                    // and can claim it.
                    _inFlight.TryRemove(itemHash, out _);
                    _processingThrottle.Release();
                    processTCS.SetResult();
                }
            }
            else if (_inFlight.TryGetValue(itemHash, out var inflight))
            {
                var inflightID = inflight.ProcessID;
                // An equal process id is treated as a duplicate of the running request and
                // dropped, giving back its throttle slot; a different id waits for the running one,
                // then runs again under its own id.
                if (inflightID != processID)
                {
                    await inflight.TCS.Task;
                    _ = Task.Run(()=>EnqueueAsync(item,itemHash,processID,ct), ct);
                }
                else _processingThrottle.Release();
            }
            // The running one ended in between: the item tries again with the slot it holds.
            else await EnqueueAsync(item, itemHash, processID, ct);
        }

        protected abstract Task ProcessItemAsync(T item, CancellationToken ct);
        protected abstract int GetItemHash(T item);
        protected abstract int GetItemProcessId(T item);


        protected readonly Task _worker;
        protected readonly SemaphoreSlim _processingThrottle;
        /// <summary>
        /// Static, so processors that share the same T also share this table, keyed only by item
        /// hash.
        /// </summary>
        protected static readonly ConcurrentDictionary<int, (int ProcessID, TaskCompletionSource TCS)> _inFlight = new();



        /// <summary>
        /// CurrentCount is the number of free slots, not the number of running items.
        /// </summary>
        public virtual string GetStatsString() => $"{ProcessName} Processing throttle {_processingThrottle.CurrentCount}  InFlight {_inFlight.Count}  Channel {_channel.Reader.Count}  ";
        
        protected bool _disposed = false;

        protected readonly Channel<T> _channel = Channel.CreateUnbounded<T>();

        protected readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public async ValueTask DisposeAsync()
        {
            await DisposeAsyncCore();
            GC.SuppressFinalize(this);
        }
        protected virtual async ValueTask DisposeAsyncCore()
        {
            if (_disposed) return;
            _disposed = true;

            _channel.Writer.Complete();

            // Allows the worker up to two seconds to drain the channel, and logs which way it
            // went.
            if (_worker == await Task.WhenAny(_worker, Task.Delay(TimeSpan.FromSeconds(2))))
            {
                RenriLiaModSystem.Instance.Log(EnumLogType.Notification, ProcessName + " threads completed gracefully.");
            }
            else
            {
                RenriLiaModSystem.Instance.Log(EnumLogType.Notification, ProcessName + " threads stalling, cancelling.");
            }

            // Cancellation reaches slot waits and running ProcessItemAsync calls through the token
            // given to the worker.
            _cts.Cancel();

            // Blocks until the worker, including its wait for in-flight items, has ended, before
            // the semaphore and token source are disposed.
            _worker.GetAwaiter().GetResult();


            _processingThrottle.Dispose();
            _cts.Dispose();
        }
    }
}
