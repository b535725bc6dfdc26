// Stand-in for the CMS common library's per-key lock (QuaraNo.Common.Threading): one holder per key within this process.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace QuaraNo.Common.Threading
{
    public interface ILock<TEntity, TKey>
    {
        // Waits up to waitTimeout for the key, then runs action with a token that is cancelled after lockTimeout.
        void WaitForLock(TKey key, TimeSpan waitTimeout, TimeSpan lockTimeout, Action<CancellationToken> action);
    }

    // Register as an open generic singleton: services.AddSingleton(typeof(ILock<,>), typeof(KeyedLock<,>)).
    public class KeyedLock<TEntity, TKey> : ILock<TEntity, TKey>
    {
        private readonly ConcurrentDictionary<TKey, SemaphoreSlim> locks = new ConcurrentDictionary<TKey, SemaphoreSlim>();

        public void WaitForLock(TKey key, TimeSpan waitTimeout, TimeSpan lockTimeout, Action<CancellationToken> action)
        {
            var semaphore = locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
            if (!semaphore.Wait(waitTimeout))
            {
                throw new TimeoutException($"No lock on {typeof(TEntity).Name} {key} within {waitTimeout}");
            }

            try
            {
                using (var cancellation = new CancellationTokenSource(lockTimeout))
                {
                    action(cancellation.Token);
                }
            }
            finally
            {
                semaphore.Release();
            }
        }
    }
}
