using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElroRia.Services.Databricks
{
    /// <summary>
    /// Pure, SDK-free planning helpers for chunked Databricks reads and
    /// writes. Keeping the partitioning and bisection logic independent of
    /// the connection controllers lets it be unit-tested on the net48 host
    /// harness without a live workspace.
    /// </summary>
    public static class DatabricksBatchPlanner
    {
        /// <summary>
        /// Splits <paramref name="items"/> into contiguous chunks of at most
        /// <paramref name="maxCount"/> items, preserving order. Every chunk is
        /// non-empty; zero input items yield zero chunks. This count-only
        /// partition is the preliminary plan used by both the read path (whose
        /// warehouse results are not size capped) and the write path (which
        /// then byte-caps every chunk).
        /// </summary>
        public static IEnumerable<List<T>> ChunkByCount<T>(IList<T> items, int maxCount)
        {
            if (maxCount <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    "maxCount", "At least one item per chunk is required.");
            }

            if (items == null || items.Count == 0)
            {
                yield break;
            }

            // Chunks start at 0, maxCount, 2*maxCount and so on; with 7 items and maxCount 3 the
            // chunks hold 3, 3 and 1 items.
            var offset = 0;
            while (offset < items.Count)
            {
                // The last chunk takes only the remainder, so no chunk is ever empty.
                var take = Math.Min(maxCount, items.Count - offset);
                // Each chunk is a fresh list, so callers may keep or change it without touching
                // the source list.
                yield return items.Skip(offset).Take(take).ToList();
                offset += maxCount;
            }
        }

        /// <summary>
        /// Executes <paramref name="attemptBatch"/> over <paramref name="chunk"/>;
        /// if that batch fails, recursively bisects the chunk and retries the
        /// halves. A single-item chunk that still fails is handed to
        /// <paramref name="attemptSingleRowFloor"/> (the single-row diagnostic
        /// floor). Returns <c>true</c> when every half eventually succeeds and
        /// <c>false</c> as soon as one leaf fails.
        /// The delegates return <c>true</c> on success and <c>false</c> on
        /// failure (never throw for an expected data/network failure).
        /// </summary>
        public static async Task<bool> ExecuteWithBisectionAsync<T>(
            IList<T> chunk,
            Func<IList<T>, Task<bool>> attemptBatch,
            Func<IList<T>, Task<bool>> attemptSingleRowFloor,
            CancellationToken ct)
        {
            if (attemptBatch == null)
            {
                throw new ArgumentNullException("attemptBatch");
            }

            if (attemptSingleRowFloor == null)
            {
                throw new ArgumentNullException("attemptSingleRowFloor");
            }

            // An empty or null chunk has nothing to fail, so it counts as success without calling
            // either delegate.
            if (chunk == null || chunk.Count == 0)
            {
                return true;
            }

            if (await attemptBatch(chunk).ConfigureAwait(false))
            {
                return true;
            }

            if (chunk.Count == 1)
            {
                // Lowest granularity reached; surface the SQL State from the
                // single-row floor rather than repeating the failed batch.
                return await attemptSingleRowFloor(chunk).ConfigureAwait(false);
            }

            // For an odd count the right half gets the extra item; 5 items split into 2 and 3.
            var mid = chunk.Count / 2;
            var left = chunk.Take(mid).ToList();
            var right = chunk.Skip(mid).ToList();

            // The left half must succeed before the right half runs, so the first failing leaf
            // stops all later attempts.
            if (!await ExecuteWithBisectionAsync(left, attemptBatch, attemptSingleRowFloor, ct)
                    .ConfigureAwait(false))
            {
                return false;
            }

            // Recursion depth is about log2 of the chunk size, and one fully failing chunk of n
            // items costs at most about 2n batch attempts.
            return await ExecuteWithBisectionAsync(right, attemptBatch, attemptSingleRowFloor, ct)
                .ConfigureAwait(false);
        }
    }
}
