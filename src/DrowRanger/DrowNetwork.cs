/*
 * Carries Multishot and Winter shots from the peer with authority to the server, which validates
 * and executes them, and carries Glacier stock refunds from the server back to the owning client.
 * Fire calls Receive directly on a host and otherwise sends a DrowShotMessage whose OnReceived
 * calls Receive on the server. Receive checks the request, then submits it to the body's
 * DrowLoadout shot ledger with Execute as the callback that spawns projectiles. RefundGlacier adds
 * a utility stock locally when this process has authority over the body, and otherwise broadcasts
 * DrowGlacierRefund, which only the authoritative client acts on.
 */
using UnityEngine;
using UnityEngine.Networking;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;

namespace DotaHero.DrowRanger
{
    /// <summary>Client authority submits one validated ray; the server creates every projectile.</summary>
    internal static class DrowNetwork
    {
        public static void Init()
        {
            NetworkingAPI.RegisterMessageType<DrowShotMessage>();
            NetworkingAPI.RegisterMessageType<DrowGlacierRefund>();
        }
        internal static void Fire(CharacterBody body, Ray ray, DrowArrowKind kind, int wave, uint cast)
        {
            if (NetworkServer.active) Receive(body, ray, kind, wave, cast);
            else new DrowShotMessage(body, ray, kind, wave, cast).Send(NetworkDestination.Server);
        }
        internal static void Receive(CharacterBody body, Ray ray, DrowArrowKind kind, int wave, uint cast)
        {
            var loadout = DrowLoadout.Of(body);
            // Rejects non-finite or short directions (squared length under 0.5), origins more than
            // 50 units from the body's aim origin (2500 is 50 squared), and any kind other than
            // Multishot or Winter.
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive || !loadout ||
                !Finite(ray.origin) || !Finite(ray.direction) || ray.direction.sqrMagnitude < 0.5f ||
                (ray.origin - body.aimOrigin).sqrMagnitude > 2500f ||
                kind != DrowArrowKind.Multishot && kind != DrowArrowKind.Winter) return;
            loadout.shots.Submit(cast, (int)kind, wave, Time.time, new Shot { body = body, ray = ray, kind = kind }, Execute);
        }
        internal struct Shot { public CharacterBody body; public Ray ray; public DrowArrowKind kind; }
        internal static void Execute(Shot shot)
        {
            var body = shot.body; var ray = shot.ray; var kind = shot.kind;
            if (!body || !body.healthComponent || !body.healthComponent.alive) return;
            // Normalized here because Receive only requires a squared length of at least 0.5.
            ray.direction = ray.direction.normalized;
            if (kind == DrowArrowKind.Multishot)
            {
                // All five arrows share one hit set and one crit roll; the angle arguments run
                // -16, -8, 0, 8, 16 around the aim direction.
                var hit = new System.Collections.Generic.HashSet<HealthComponent>();
                bool crit = body.RollCrit();
                for (int i = 0; i < 5; i++)
                    DrowProjectileFire.Fire(body, new Ray(ray.origin, DrowAimGeometry.FanDirection(ray.direction, -16 + i * 8)), body.damage * DrowRangerConfig.MultishotDamage.Value, crit, DrowMultishot.arrowSpeed, false, kind, hit);
            }
            else if (kind == DrowArrowKind.Winter)
                DrowProjectileFire.Fire(body, ray, body.damage * 16f, body.RollCrit(), DrowWinterStrike.arrowSpeed, true, kind, null);
        }
        /// <summary>
        /// Testing the squared magnitude catches any NaN or infinite component, and also very large
        /// components whose squares overflow to infinity.
        /// </summary>
        private static bool Finite(Vector3 v) { return !float.IsNaN(v.sqrMagnitude) && !float.IsInfinity(v.sqrMagnitude); }
        internal static void RefundGlacier(CharacterBody body)
        {
            if (Util.HasEffectiveAuthority(body.gameObject)) body.skillLocator.utility.AddOneStock();
            else new DrowGlacierRefund(body.netId).Send(NetworkDestination.Clients);
        }
    }
    public sealed class DrowShotMessage : INetMessage
    {
        private NetworkInstanceId owner;
        private Vector3 origin, direction;
        private DrowArrowKind kind;
        private int wave;
        private uint cast;
        public DrowShotMessage() { }
        internal DrowShotMessage(CharacterBody body, Ray ray, DrowArrowKind kind, int wave, uint cast)
        { owner = body.netId; origin = ray.origin; direction = ray.direction; this.kind = kind; this.wave = wave; this.cast = cast; }
        public void Serialize(NetworkWriter w)
        { w.Write(owner); w.Write(origin); w.Write(direction); w.Write((byte)kind); w.Write(wave); w.Write(cast); }
        public void Deserialize(NetworkReader r)
        { owner = r.ReadNetworkId(); origin = r.ReadVector3(); direction = r.ReadVector3(); kind = (DrowArrowKind)r.ReadByte(); wave = r.ReadInt32(); cast = r.ReadUInt32(); }
        public void OnReceived()
        {
            if (!NetworkServer.active) return;
            var go = NetworkServer.FindLocalObject(owner);
            // A missing CharacterBody reaches Receive as null and is rejected there.
            if (go) DrowNetwork.Receive(go.GetComponent<CharacterBody>(), new Ray(origin, direction), kind, wave, cast);
        }
    }
    public sealed class DrowGlacierRefund : INetMessage
    {
        private NetworkInstanceId owner;
        public DrowGlacierRefund() { }
        internal DrowGlacierRefund(NetworkInstanceId owner) { this.owner = owner; }
        public void Serialize(NetworkWriter w) { w.Write(owner); }
        public void Deserialize(NetworkReader r) { owner = r.ReadNetworkId(); }
        public void OnReceived()
        {
            var go = ClientScene.FindLocalObject(owner);
            if (go && Util.HasEffectiveAuthority(go)) go.GetComponent<CharacterBody>()?.skillLocator.utility.AddOneStock();
        }
    }
}
