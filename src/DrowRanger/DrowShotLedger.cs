/*
 * Matches arrow slots to casts by cast id. Begin opens a cast and flushes any early requests for
 * it, while Submit either dispatches at once or queues a request. Dispatch enforces the matching
 * kind, index below count, and a per-slot bit in mask.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Networking;

namespace DotaHero.DrowRanger
{
    /// <summary>
    /// Pairs a logical cast with the arrow projectile slots it owns. A request that
    /// arrives before its cast waits briefly for the matching cast; each slot is
    /// delivered at most once.
    /// </summary>
    public sealed class DrowShotLedger<T>
    {
        private sealed class Cast
        {
            public int kind;
            public int count;
            public int mask;
            public float expires;
        }
        private struct Request
        {
            public uint cast;
            public int kind;
            public int index;
            public float expires;
            public T payload;
        }
        public int PendingCount { get { return pending.Count; } }
        public void Begin(uint id, int kind, int count, float now, float duration, Action<T> deliver)
        {
            Expire(now);
            if (id == 0 || casts.ContainsKey(id)) return;
            // The cast is stored before pending requests are drained, because Dispatch looks it
            // up. It lives duration plus 3 seconds.
            casts[id] = new Cast { kind = kind, count = count, expires = now + duration + 3f };
            for (int i = 0; i < pending.Count;)
            {
                var early = pending[i];
                if (early.cast != id) { i++; continue; }
                pending.RemoveAt(i);
                Dispatch(early, deliver);
            }
        }
        public void Submit(uint id, int kind, int index, float now, T payload, Action<T> deliver)
        {
            Expire(now);
            if (id == 0 || index < 0 || index >= 3) return;
            var request = new Request { cast = id, kind = kind, index = index, expires = now + 3f, payload = payload };
            if (casts.ContainsKey(id)) { Dispatch(request, deliver); return; }
            // The queue is capped at 12 requests, and a duplicate cast, kind and index tuple is
            // dropped.
            if (pending.Count >= 12 || pending.Exists(p => p.cast == id && p.kind == kind && p.index == index)) return;
            pending.Add(request);
        }
        private void Dispatch(Request request, Action<T> deliver)
        {
            var cast = casts[request.cast];
            // For example, with count 3, index 1 sets mask bit 2; a repeat of index 1 then finds
            // that bit set and returns without delivering.
            if (request.kind != cast.kind || request.index >= cast.count || (cast.mask & (1 << request.index)) != 0) return;
            cast.mask |= 1 << request.index;
            deliver(request.payload);
        }
        public void Expire(float now)
        {
            pending.RemoveAll(p => p.expires < now);
            var dead = new List<uint>();
            foreach (var pair in casts) if (pair.Value.expires < now) dead.Add(pair.Key);
            foreach (var id in dead) casts.Remove(id);
        }
        private readonly Dictionary<uint, Cast> casts = new Dictionary<uint, Cast>();
        private readonly List<Request> pending = new List<Request>();
    }
}
