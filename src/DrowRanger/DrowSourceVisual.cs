/*
 * Restyles already-built Unity effect objects in place. Arrow retunes line and trail renderers,
 * adds a head-core line and an optional rim particle copy, while Effect clears every child
 * particle system and hands off to one per-effect tuner chosen by substring of the effect name.
 * Arrow and Effect first run Isolate, so the Tint calls that follow edit per-instance material
 * copies, and CloneParticle likewise gives each duplicated system its own material. Find locates
 * systems by child object name, so a tuner skips any part its prefab lacks. Glacier builds a
 * formation under the root from a palette object's systems and adds a ring animated by
 * DrowSourcePulse.
 */
using System;
using UnityEngine;

namespace DotaHero.DrowRanger
{
    public static class DrowSourceVisual
    {
        /// <summary>
        /// Pale blue used as the non-arcana colour for wake rims, pierce-through sparks and the
        /// marksmanship fade.
        /// </summary>
        static readonly Color Ice = new Color(0.68f, 0.86f, 1f);
        /// <summary>
        /// Piercing lengthens and widens the streaks, volley widens every trail by 25%, and arcana
        /// adds red piercing trails, the arrow-head helper and rim particles. There is no
        /// existing-child check, so each call on the same root adds another SourceArrowHeadCore.
        /// </summary>
        public static void Arrow(GameObject root, bool arcana, bool piercing, bool volley)
        {
            // Runs before any Tint so the edits below land on this arrow's own material copies and
            // not on materials shared with other objects.
            Isolate(root);
            var body = root.transform.Find("ArrowBody");
            // Non-piercing bodies grow 15% in x and y only, keeping their length along z.
            if (body && !piercing) body.localScale = Vector3.Scale(body.localScale, new Vector3(1.15f,1.15f,1));

            foreach (var line in root.GetComponentsInChildren<LineRenderer>(true))
            {
                // Only two-point lines count as streaks; both points lie behind the origin on -z,
                // e.g. piercing runs from 1.45 to 4.2 units back.
                if (line.positionCount != 2) continue;
                line.SetPosition(0, Vector3.back * (piercing ? 1.45f : .82f));
                line.SetPosition(1, Vector3.back * (piercing ? 4.2f : 2.5f));
                line.startWidth = piercing ? .10f : .045f;
                line.endWidth = .008f;
            }
            foreach (var trail in root.GetComponentsInChildren<TrailRenderer>(true))
            {
                // Trails fall into three kinds: the ArrowTrail head, the SourceMistTrail jet and
                // any other trail. Without piercing, jet and other trails share .11s and width
                // .16. Example: a piercing volley jet gets width .65 × 1.25 = .8125.
                bool head = trail.name == "ArrowTrail";
                bool jet = trail.name == "SourceMistTrail";
                trail.time = piercing ? (head ? .065f : jet ? .11f : .14f) : (head ? .065f : .11f);
                trail.widthMultiplier = piercing ? (head ? .10f : jet ? .65f : .52f) : (head ? .055f : .16f);
                if (volley) trail.widthMultiplier *= 1.25f;
                // The head tapers linearly from full width to zero, while other trails start at
                // 12% width, swell to full at 20% of their length and then taper.
                trail.widthCurve = head ? AnimationCurve.Linear(0,1,1,0)
                    : new AnimationCurve(new Keyframe(0,.12f), new Keyframe(.2f,1), new Keyframe(1,0));
                // Arcana piercing trails get a red tint (alpha .65 on the jet, .85 on the rest)
                // and lifetimes shorter than those set above, which these override.
                if (piercing && arcana && !head)
                {
                    Tint(trail.sharedMaterial, new Color(.75f, .055f, .075f, jet ? .65f : .85f), 1.5f, 0);
                    trail.time = jet ? .08f : .1f;
                }
            }
            var rootLine = root.GetComponent<LineRenderer>();
            // The core is built only when the root itself carries a LineRenderer. It spans from
            // .04 ahead of the origin to .8 behind and takes a copy of the root line's material,
            // so its tint leaves the root line unchanged.
            if (rootLine)
            {
                var core = new GameObject("SourceArrowHeadCore");
                core.transform.SetParent(root.transform, false);
                var line = core.AddComponent<LineRenderer>();
                line.useWorldSpace = false;
                line.positionCount = 2;
                line.SetPosition(0, new Vector3(0,0,.04f));
                line.SetPosition(1, new Vector3(0,0,-.8f));
                line.startWidth = piercing ? .23f : .09f; line.endWidth = .015f;
                line.sharedMaterial = new Material(rootLine.sharedMaterial);
                Tint(line.sharedMaterial, piercing && arcana ? new Color(1,.7f,.74f) : new Color(.76f,.94f,1), 2, 0);
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                if (arcana && !piercing) DrowSourceArrowHead.Attach(root, rootLine.sharedMaterial);
            }

            var wake = Find(root, "FlightWake");
            // The wake is stopped and cleared, then switched from time-based to distance-based
            // emission: 2.5 particles per unit travelled with arcana, 1 otherwise. World
            // simulation space leaves emitted particles behind the moving arrow.
            if (wake)
            {
                Stop(wake);
                var main = wake.main;
                main.maxParticles = 96; main.simulationSpace = ParticleSystemSimulationSpace.World;
                var em = wake.emission; em.rateOverTime = 0; em.burstCount = 0; em.rateOverDistance = arcana ? 2.5f : 1f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(.10f, piercing ? .22f : .16f);
                // The rim copy is cloned after the wake edits, so it inherits them, then gets
                // slightly larger sizes, its own tint, the shader's _DstBlend property set to One
                // and a fixed render queue.
                if (arcana)
                {
                    main.startSize = new ParticleSystem.MinMaxCurve(piercing ? .16f : .07f, piercing ? .38f : .14f);
                    var rim = CloneParticle(wake, root.transform, "SourceTriangleRims");
                    var m = rim.main; m.startSize = new ParticleSystem.MinMaxCurve(piercing ? .18f : .08f, piercing ? .42f : .16f);
                    Material r = rim.GetComponent<ParticleSystemRenderer>().sharedMaterial;
                    Tint(r, piercing ? new Color(.8f,.1f,.12f) : Ice, 1.2f, 0); r.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One); r.renderQueue = 3098;
                }
            }
        }
        /// <summary>
        /// Tuners are tried in order and the first substring match wins, so a name containing both
        /// Impact and Launch goes to Impact. Winter in an impact name also sets pierce. Names
        /// matching none are only isolated and cleared. Matching is case-sensitive.
        /// </summary>
        public static void Effect(GameObject root,string name,bool arcana)
        {
            Isolate(root); foreach (var p in root.GetComponentsInChildren<ParticleSystem>(true)) Stop(p);
            if (name.Contains("Gust")) Gust(root,arcana);
            else if (name.Contains("FrostExplosion")) Explosion(root,arcana);
            else if (name.Contains("Impact")) Impact(root,arcana,name.Contains("Piercing")||name.Contains("Winter"),name.Contains("Winter"));
            else if (name.Contains("Launch")) Launch(root,arcana,name.Contains("Multishot"),name.Contains("Winter"));
            else if (name.Contains("Marksmanship")) Marksmanship(root,arcana);
        }
        /// <summary>
        /// The parameter a is the arcana flag. WindHead is resized and tinted, a leading arc and
        /// the wake are tuned, and arcana adds a point-blank cone burst.
        /// </summary>
        static void Gust(GameObject root,bool a)
        {
            var p=Find(root,"WindHead");
            if(p){var m=p.main;m.startSize=new ParticleSystem.MinMaxCurve(a?2.4f:1.8f,a?3.5f:2.7f);Tint(p.GetComponent<ParticleSystemRenderer>().sharedMaterial,new Color(.78f,.87f,.96f,.52f),1.35f,0);
            // The leading arc is cloned after the tint above, so its material copy starts out
            // tinted. It sits beside WindHead rather than under it, so the clone made further down
            // does not include it.
            var lead=CloneParticle(p,p.transform.parent,"SourceLeadingArc");
            var lm=lead.main;lm.loop=false;lm.duration=.65f;lm.startLifetime=new ParticleSystem.MinMaxCurve(.25f,.7f);lm.simulationSpace=ParticleSystemSimulationSpace.World;lm.startSize=new ParticleSystem.MinMaxCurve(1,1.8f);
            // A single burst of 18 particles with arcana, 12 without, fires .015s into the .65s
            // non-looping cycle.
            var le=lead.emission;le.rateOverTime=0;le.rateOverDistance=0;le.SetBursts(new[]{new ParticleSystem.Burst(.015f,(short)(a?18:12))});
            var lv=lead.velocityOverLifetime;lv.enabled=true;lv.space=ParticleSystemSimulationSpace.Local;lv.z=5;lv.y=.3f;
            // Each arc particle travels forward at 5 units/s in local space and grows from half to
            // 2.2 times its start size over its life.
            var ls=lead.sizeOverLifetime;ls.enabled=true;ls.size=new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,.5f,1,2.2f));}
            // World-space force lifts the wake upward: 1.4 with arcana, .15 without.
            var w=Find(root,"WindWake");if(w){var m=w.main;m.simulationSpace=ParticleSystemSimulationSpace.World;m.startLifetime=new ParticleSystem.MinMaxCurve(a?2:1.5f,a?3.2f:2.2f);var f=w.forceOverLifetime;f.enabled=true;f.space=ParticleSystemSimulationSpace.World;f.y=a?1.4f:.15f;var v=w.velocityOverLifetime;v.enabled=true;v.y=.15f;v.z=.35f;Tint(w.GetComponent<ParticleSystemRenderer>().sharedMaterial,new Color(.66f,.74f,.82f,a?.24f:.34f),1,0);}
            // Half a unit ahead of the root, 12 particles burst once through a 65° cone.
            if(a&&p){var b=CloneParticle(p,root.transform,"SourcePointBlankWind");b.transform.localPosition=Vector3.forward*.5f;var m=b.main;m.startLifetime=new ParticleSystem.MinMaxCurve(.55f,1.1f);m.startSize=new ParticleSystem.MinMaxCurve(.6f,1.1f);m.startSpeed=new ParticleSystem.MinMaxCurve(2,7);m.simulationSpace=ParticleSystemSimulationSpace.World;var e=b.emission;e.rateOverTime=0;e.rateOverDistance=0;e.SetBursts(new[]{new ParticleSystem.Burst(0,(short)12)});var s=b.shape;s.shapeType=ParticleSystemShapeType.Cone;s.angle=65;s.radius=.25f;}
        }
        /// <summary>
        /// Each named part is adjusted only if present. DeathSparks is tuned only without arcana.
        /// </summary>
        static void Explosion(GameObject root,bool a)
        {
            // Stretch mode draws each burst particle elongated along its motion, with length scale
            // 1.7.
            var burst=Find(root,"DeathBurst");if(burst){var r=burst.GetComponent<ParticleSystemRenderer>();r.renderMode=ParticleSystemRenderMode.Stretch;r.lengthScale=1.7f;r.velocityScale=.06f;var m=burst.main;m.startSpeed=new ParticleSystem.MinMaxCurve(6,13);m.gravityModifier=.75f;}
            var mist=Find(root,"DeathMist");if(mist){var m=mist.main;m.startLifetime=new ParticleSystem.MinMaxCurve(1,1.5f);m.startSpeed=new ParticleSystem.MinMaxCurve(2,5.5f);m.startSize=new ParticleSystem.MinMaxCurve(1.8f,3.4f);}
            var crystals=Find(root,"IceCrystals");if(crystals){var m=crystals.main;m.startSize=new ParticleSystem.MinMaxCurve(.28f,.65f);m.startSpeed=new ParticleSystem.MinMaxCurve(4,9);var v=crystals.velocityOverLifetime;v.enabled=true;v.y=2.5f;}
            var flash=Find(root,"DeathFlash");if(flash){var m=flash.main;m.startSize=new ParticleSystem.MinMaxCurve(3.8f,5.3f);m.startLifetime=new ParticleSystem.MinMaxCurve(.15f,.2f);}
            var glints=Find(root,"CrystalGlints");if(glints){var m=glints.main;m.startSize=new ParticleSystem.MinMaxCurve(.6f,1.2f);Tint(glints.GetComponent<ParticleSystemRenderer>().sharedMaterial,new Color(.43f,.77f,1),2,0);}
            if(!a){var spark=Find(root,"DeathSparks");if(spark){var s=spark.shape;s.radius=.3f;var m=spark.main;m.startSpeed=new ParticleSystem.MinMaxCurve(4,10);m.gravityModifier=.4f;}}
        }
        /// <summary>
        /// Flash size ranks winter 3.5 over pierce 1.9 over 1.2.
        /// </summary>
        static void Impact(GameObject root,bool a,bool pierce,bool winter)
        {
            var flash=Find(root,"ImpactFlash");if(flash){var m=flash.main;m.startLifetime=new ParticleSystem.MinMaxCurve(.1f,.15f);m.startSize=winter?3.5f:pierce?1.9f:1.2f;}
            // SetBursts replaces any existing bursts. Count is 18 for winter, else 12 with arcana,
            // else 8, so an arcana piercing non-winter hit emits 12.
            var shards=Find(root,"ImpactShards");if(shards){var m=shards.main;m.startSpeed=new ParticleSystem.MinMaxCurve(2,winter?10:5);m.gravityModifier=.55f;m.startSize=new ParticleSystem.MinMaxCurve(winter?.18f:.08f,winter?.55f:.3f);var s=shards.shape;s.shapeType=ParticleSystemShapeType.Cone;s.angle=50;s.radius=.05f;var e=shards.emission;e.SetBursts(new[]{new ParticleSystem.Burst(0,(short)(winter?18:a?12:8))});}
            var through=Find(root,"PierceThrough");if(through){var m=through.main;m.startSpeed=winter?26:18;m.startLifetime=new ParticleSystem.MinMaxCurve(.12f,.25f);Tint(through.GetComponent<ParticleSystemRenderer>().sharedMaterial,a?new Color(.78f,.15f,.18f):Ice,1.4f,0);}
        }
        /// <summary>
        /// Multishot takes precedence for the chip burst count, so Multishot plus Winter emits 15
        /// chips, while Winter takes precedence for flash size.
        /// </summary>
        static void Launch(GameObject root,bool a,bool multi,bool winter)
        {
            var flash=Find(root,"ReleaseFlash");if(flash){var m=flash.main;m.startLifetime=new ParticleSystem.MinMaxCurve(.08f,.16f);m.startSize=winter?2.3f:multi?1.1f:.75f;}
            var chips=Find(root,"ReleaseChips");if(chips){var m=chips.main;m.startLifetime=new ParticleSystem.MinMaxCurve(.15f,.4f);m.startSpeed=new ParticleSystem.MinMaxCurve(2,multi?9:4);var s=chips.shape;s.angle=multi?32:16;s.radius=.06f;var e=chips.emission;e.SetBursts(new[]{new ParticleSystem.Burst(0,(short)(multi?15:winter?20:8))});}
        }
        /// <summary>
        /// Works only on the root's own ParticleSystem and returns early if there is none.
        /// </summary>
        static void Marksmanship(GameObject root,bool a)
        {
            var p=root.GetComponent<ParticleSystem>();if(!p)return;Stop(p);
            var m=p.main;m.startLifetime=new ParticleSystem.MinMaxCurve(.35f,.65f);m.startSpeed=new ParticleSystem.MinMaxCurve(.1f,.6f);m.startSize=new ParticleSystem.MinMaxCurve(.12f,.3f);m.maxParticles=96;
            var s=p.shape;s.shapeType=ParticleSystemShapeType.Box;s.scale=new Vector3(.8f,1.6f,.6f);s.position=Vector3.up*.9f;
            var v=p.velocityOverLifetime;v.enabled=true;v.space=ParticleSystemSimulationSpace.Local;v.y=1.2f;
            // Two bursts: 24 particles at the start and 12 more .12s later, with no emission over
            // time.
            var e=p.emission;e.rateOverTime=0;e.SetBursts(new[]{new ParticleSystem.Burst(0,24),new ParticleSystem.Burst(.12f,12)});
            // Particles fade in to .8 alpha by 12% of their life, then fade out.
            var c=p.colorOverLifetime;c.enabled=true;c.color=Fade(a?new Color(.48f,.72f,1):Ice,.8f);
        }
        /// <summary>
        /// Reuses Marksmanship through Effect, then makes it a 10s looping emitter at 8 per second.
        /// Because that system sits on root, the wisp clone copies root's whole hierarchy as a
        /// child of root, with bursts removed and a steady rate of 6.
        /// </summary>
        public static void MarksmanshipAura(GameObject root,bool a)
        { Effect(root,"DrowMarksmanshipEffect",a); var p=root.GetComponent<ParticleSystem>(); if(!p)return; var m=p.main;m.loop=true;m.duration=10;m.simulationSpace=ParticleSystemSimulationSpace.Local; var e=p.emission;e.rateOverTime=8; var extra=CloneParticle(p,root.transform,"SourceWeaponWisps");var x=extra.main;x.startSize=new ParticleSystem.MinMaxCurve(.05f,.12f);x.startLifetime=.6f;var xe=extra.emission;xe.burstCount=0;xe.rateOverTime=6;var s=extra.shape;s.scale=new Vector3(.25f,.6f,.25f);s.position=Vector3.zero;}
        /// <summary>
        /// A SourceGlacierFormation child marks a finished build, so repeat calls return at once.
        /// The palette only supplies templates: clones get their own materials and the ring copies
        /// the flash material.
        /// </summary>
        public static void Glacier(GameObject root,GameObject palette)
        {
            if(root.transform.Find("SourceGlacierFormation"))return;var holder=new GameObject("SourceGlacierFormation");holder.transform.SetParent(root.transform,false);
            var mist=Find(palette,"DeathMist");if(mist){var ground=CloneParticle(mist,holder.transform,"GlacierGroundMist");var m=ground.main;m.startLifetime=new ParticleSystem.MinMaxCurve(.7f,1.4f);m.startSpeed=new ParticleSystem.MinMaxCurve(.5f,2);m.startSize=new ParticleSystem.MinMaxCurve(1.5f,2.5f);var s=ground.shape;s.shapeType=ParticleSystemShapeType.Circle;s.radius=4.2f;s.rotation=new Vector3(90,0,0);var e=ground.emission;e.rateOverTime=0;e.SetBursts(new[]{new ParticleSystem.Burst(0,14)});}
            // Point 64 repeats point 0 on the unit circle, closing the ring. The pulse scales it
            // from radius 3 to 6.2 over .9s.
            var flash=Find(palette,"DeathFlash");if(flash){var marker=new GameObject("GlacierStartRing");marker.transform.SetParent(holder.transform,false);marker.transform.localPosition=Vector3.up*.07f;var line=marker.AddComponent<LineRenderer>();line.useWorldSpace=false;line.loop=true;line.positionCount=65;for(int i=0;i<65;i++){var a=i*Mathf.PI*2/64;line.SetPosition(i,new Vector3(Mathf.Cos(a),0,Mathf.Sin(a)));}line.widthMultiplier=.12f;line.sharedMaterial=new Material(flash.GetComponent<ParticleSystemRenderer>().sharedMaterial);Tint(line.sharedMaterial,new Color(.05f,.55f,1,.6f),1.5f,0);line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;var pulse=marker.AddComponent<DrowSourcePulse>();pulse.duration=.9f;pulse.fromScale=3;pulse.toScale=6.2f;}
            // Crystals loop from a 1.1-radius circle lifted 6.9 units, at 10 per second and capped
            // at 24 alive.
            var crystals=Find(palette,"IceCrystals");if(crystals){var edge=CloneParticle(crystals,holder.transform,"GlacierEdgeCrystals");var m=edge.main;m.loop=true;m.duration=1;m.maxParticles=24;m.startLifetime=new ParticleSystem.MinMaxCurve(.65f,1.2f);m.startSize=new ParticleSystem.MinMaxCurve(.05f,.14f);m.startSpeed=.3f;m.gravityModifier=0;var s=edge.shape;s.shapeType=ParticleSystemShapeType.Circle;s.radius=1.1f;s.rotation=new Vector3(90,0,0);s.position=Vector3.up*6.9f;var v=edge.velocityOverLifetime;v.enabled=true;v.y=.25f;var c=edge.collision;c.enabled=false;var e=edge.emission;e.burstCount=0;e.rateOverTime=10;}
        }
        /// <summary>
        /// Depth-first over root and all descendants, including inactive ones. The first exact name
        /// match ends the search, so it returns null if that object has no ParticleSystem even when
        /// a later match does.
        /// </summary>
        static ParticleSystem Find(GameObject root,string name){foreach(var t in root.GetComponentsInChildren<Transform>(true))if(t.name==name)return t.GetComponent<ParticleSystem>();return null;}
        /// <summary>
        /// The false argument limits the stop to this system, not its children. Live particles are
        /// cleared as well.
        /// </summary>
        static void Stop(ParticleSystem p){p.Stop(false,ParticleSystemStopBehavior.StopEmittingAndClear);}
        /// <summary>
        /// The duplicate is activated, stopped and cleared, and its renderer gets a fresh material
        /// copy named after it, so tinting the clone leaves the source alone.
        /// </summary>
        static ParticleSystem CloneParticle(ParticleSystem p,Transform parent,string name)
        {var clone=UnityEngine.Object.Instantiate(p.gameObject,parent,false);clone.name=name;clone.SetActive(true);var c=clone.GetComponent<ParticleSystem>();Stop(c);var r=c.GetComponent<ParticleSystemRenderer>();r.sharedMaterial=new Material(r.sharedMaterial){name=name+"Material"};return c;}
        /// <summary>
        /// Each non-null material slot on every renderer, inactive ones included, is replaced by a
        /// copy with "Source" added to its name. Empty slots stay empty, and a second call copies
        /// again.
        /// </summary>
        static void Isolate(GameObject root)
        {foreach(var r in root.GetComponentsInChildren<Renderer>(true)){var mats=r.sharedMaterials;for(var i=0;i<mats.Length;i++)if(mats[i])mats[i]=new Material(mats[i]){name=mats[i].name+"Source"};r.sharedMaterials=mats;}}
        /// <summary>
        /// Only properties the shader declares are written, so other shaders pass through
        /// unchanged.
        /// </summary>
        static void Tint(Material m,Color color,float brightness,float glow)
        {if(m.HasProperty("_TintColor"))m.SetColor("_TintColor",color);if(m.HasProperty("_Brightness"))m.SetFloat("_Brightness",brightness);if(m.HasProperty("_Glow"))m.SetFloat("_Glow",glow);}
        /// <summary>
        /// Constant colour, with alpha rising from 0 to the given value at 12% of life and back to
        /// 0 at the end.
        /// </summary>
        static Gradient Fade(Color color,float alpha)
        {var g=new Gradient();g.SetKeys(new[]{new GradientColorKey(color,0),new GradientColorKey(color,1)},new[]{new GradientAlphaKey(0,0),new GradientAlphaKey(alpha,.12f),new GradientAlphaKey(0,1)});return g;}
    }
    /// <summary>
    /// Plays one expanding, fading pulse each time it is enabled, then hides its renderer.
    /// </summary>
    public sealed class DrowSourcePulse : MonoBehaviour
    {
        public float duration=.9f; public float fromScale=.35f; public float toScale=4.8f;
        float age;Renderer target;MaterialPropertyBlock properties;
        void Awake(){target=GetComponent<Renderer>();properties=new MaterialPropertyBlock();}
        /// <summary>
        /// Resets age and re-shows a renderer hidden by the last finished pulse, so re-enabling
        /// replays it.
        /// </summary>
        void OnEnable(){age=0;if(target)target.enabled=true;Sample(0);}
        void Update(){age+=Time.deltaTime;Sample(age);}
        public void Sample(float seconds)
        {
            // Quadratic ease-out; duration is floored at .01 to avoid dividing by zero. With
            // Glacier's values, halfway gives f = .5, eased 1 - .25 = .75, scale 3 + .75 × 3.2 =
            // 5.4.
            float f=Mathf.Clamp01(seconds/Mathf.Max(.01f,duration));transform.localScale=Vector3.one*Mathf.Lerp(fromScale,toScale,1-(1-f)*(1-f));
            // The property block sets _Opacity per renderer without touching the material. It
            // ramps in over the first 10% then falls, e.g. f = .05 gives .5 × .95 = .475.
            if(!target)return;target.GetPropertyBlock(properties);properties.SetFloat("_Opacity",Mathf.Clamp01(f/.1f)*(1-f));target.SetPropertyBlock(properties);if(f>=1)target.enabled=false;
        }
    }
}
