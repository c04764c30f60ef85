/*
 * Defines the records for creatures, lairs, fossils, taxonomy and related world data, plus small
 * option blocks that each read themselves from a ConfigNode. Each option class starts from its
 * field initializers, and its static Parse overwrites only the keys the node supplies. Parse
 * returns null for a null node, and the harvest, hunt, colony and metamorph blocks also return
 * null when their identifying key is missing, so callers can tell an absent block from one left at
 * defaults. Fields noted as resolved are never set by Parse and stay null until other code fills
 * them. LifeformDef and FossilDef add cached texture lookups, biome filters and fallbacks to
 * XenoSettings values.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Motion tuning for flying creatures. Parse is the only place any of these values gets a range
    /// check, and only three of them do.
    /// </summary>
    public class FlightInfo
    {
        public float cruiseSpeed = 12f;
        public float minSpeed = 6f;
        public float maxSpeed = 24f;
        public float sinkRate = 1.4f;          // glide sink in m/s
        public float climbRate = 4f;           // flapping up
        public float takeoffTime = 1.2f;
        public float landTime = 1.2f;
        public float takeoffChance = 0.15f;
        public float minGlideTime = 15f;
        public float maxGlideTime = 45f;
        public float cruiseHeight = 40f;       // target height above terrain
        public float flapImpulse = 6f;
        public int flapStamina = 4;
        public float diveSpeed = 0f;           // >0 allows the stoop
        public float diveAngle = 55f;
        public float pullUpAngle = 30f;
        public float pitchRate = 45f;          // degrees a second
        /// <summary>
        /// Defaults to -1, and Parse passes any configured value through without a range check.
        /// </summary>
        public float stoopChance = -1f;
        public float ridgeLift = 0f;           // 0 off
        public FlightInfo() { }
        /// <summary>
        /// Returns null rather than a default instance when the node is missing, so callers can
        /// distinguish "no flight block" from "flight block with default values".
        /// </summary>
        public static FlightInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var f = new FlightInfo();
            n.TryGetValue("cruiseSpeed", ref f.cruiseSpeed); n.TryGetValue("minSpeed", ref f.minSpeed);
            n.TryGetValue("maxSpeed", ref f.maxSpeed); n.TryGetValue("sinkRate", ref f.sinkRate);
            n.TryGetValue("climbRate", ref f.climbRate); n.TryGetValue("takeoffTime", ref f.takeoffTime);
            n.TryGetValue("landTime", ref f.landTime); n.TryGetValue("takeoffChance", ref f.takeoffChance);
            n.TryGetValue("minGlideTime", ref f.minGlideTime); n.TryGetValue("maxGlideTime", ref f.maxGlideTime);
            n.TryGetValue("cruiseHeight", ref f.cruiseHeight);
            n.TryGetValue("flapImpulse", ref f.flapImpulse); n.TryGetValue("flapStamina", ref f.flapStamina);
            n.TryGetValue("diveSpeed", ref f.diveSpeed); n.TryGetValue("diveAngle", ref f.diveAngle);
            n.TryGetValue("pullUpAngle", ref f.pullUpAngle); n.TryGetValue("pitchRate", ref f.pitchRate);
            n.TryGetValue("stoopChance", ref f.stoopChance);
            n.TryGetValue("ridgeLift", ref f.ridgeLift);
            // Clamping runs after every key is read, so a configured value outside the range is
            // pulled back in. For example, diveAngle = 90 becomes 85, and diveAngle = 0 becomes
            // 10.
            f.diveAngle = Mathf.Clamp(f.diveAngle, 10f, 85f);
            // Same clamp for the pull-up angle: a configured 2 becomes 5, and 80 becomes 70.
            f.pullUpAngle = Mathf.Clamp(f.pullUpAngle, 5f, 70f);
            // Only a lower bound: a configured 0 or negative pitch rate becomes 5 degrees a
            // second, while large values pass unchanged.
            f.pitchRate = Mathf.Max(5f, f.pitchRate);
            return f;
        }
    }

    /// <summary>
    /// Sleep and nap settings. Nap length is bounded by minNap and maxNap, which Parse reads as
    /// given without reordering them.
    /// </summary>
    public class SleepInfo
    {
        public ActivityTime sleepsAt = ActivityTime.Night;
        public float napChance = 0.08f;        // per behaviour tick
        public float minNap = 30f, maxNap = 90f;
        public float wakeDistance = 4f;        // a player this close wakes a sleeping bird
        public float wakeChance = 0.2f;
        public static SleepInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var s = new SleepInfo();
            // The enum goes through XenoDatabase.ParseEnum with Night as the fallback, rather than
            // TryGetValue. GetValue yields null when the key is absent, and that null is passed
            // straight in.
            s.sleepsAt = XenoDatabase.ParseEnum(n.GetValue("sleepsAt"), ActivityTime.Night);
            n.TryGetValue("napChance", ref s.napChance); n.TryGetValue("minNap", ref s.minNap);
            n.TryGetValue("maxNap", ref s.maxNap); n.TryGetValue("wakeDistance", ref s.wakeDistance);
            n.TryGetValue("wakeChance", ref s.wakeChance);
            return s;
        }
    }

    /// <summary>
    /// What an attack does — how big an area, how far it throws you and how
    /// long until they strike again.
    /// </summary>
    public class AttackInfo
    {
        public float range = 5f;
        public float knockback = 8f;
        public float cooldown = 6f;
        public float duration = 1f;
        public float hitTime = 0.42f;   // fraction of the pose that's the actual hit
        /// <summary>
        /// False by default; the config key of the same name can turn it on.
        /// </summary>
        public bool onlyWhenProvoked = false;
        public float partDamage = 0f;
        public AttackInfo() { }
        /// <summary>
        /// Null node gives null. Otherwise the fields start from the defaults above, and only the
        /// keys present in the node replace them.
        /// </summary>
        public static AttackInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var a = new AttackInfo();
            n.TryGetValue("range", ref a.range); n.TryGetValue("knockback", ref a.knockback);
            n.TryGetValue("cooldown", ref a.cooldown); n.TryGetValue("duration", ref a.duration);
            n.TryGetValue("hitTime", ref a.hitTime); n.TryGetValue("onlyWhenProvoked", ref a.onlyWhenProvoked);
            n.TryGetValue("partDamage", ref a.partDamage);
            return a;
        }
    }

    /// <summary>
    /// Settings for gathering a resource from a creature. The resource id in good is the one
    /// required key.
    /// </summary>
    public class HarvestInfo
    {
        public string good;           // resource id
        public string verb = "Harvest";
        public string text = "";
        public int count = 1;
        public int perDay = 2;
        public float seconds = 6f;
        public float range = 3f;
        public static HarvestInfo Parse(ConfigNode n)
        {
            // Without a good key there is nothing to harvest, so the whole block is discarded even
            // if other keys exist. Only presence is tested, so an empty good value still produces
            // a block.
            if (n == null || !n.HasValue("good")) return null;
            var h = new HarvestInfo { good = n.GetValue("good") };
            // The HasValue guards keep the "Harvest" and "" defaults. Assigning GetValue directly
            // would store null when the key is missing.
            if (n.HasValue("verb")) h.verb = n.GetValue("verb");
            if (n.HasValue("text")) h.text = n.GetValue("text");
            n.TryGetValue("count", ref h.count); n.TryGetValue("perDay", ref h.perDay);
            n.TryGetValue("seconds", ref h.seconds); n.TryGetValue("range", ref h.range);
            return h;
        }
    }

    /// <summary>
    /// Riding settings. The two string fields are guarded by HasValue so their defaults survive a
    /// missing key, and the rest go through TryGetValue.
    /// </summary>
    public class MountInfo
    {
        public string seat = "saddle";
        public Vector3 seatOffset = Vector3.zero;
        public float mountRange = 5f;
        public bool requireAsleep = true;
        /// <summary>
        /// An explicit empty value in the config also lands here as "", which the field comment
        /// says turns the gate off.
        /// </summary>
        public string requiredTrait = "";            // "" disables the trait gate
        public float walkSpeed = 2.5f;
        public float runSpeed = 6f;
        public float turnRate = 90f;
        public int bags = 0;
        public int bagStack = 12;
        public static MountInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var m = new MountInfo();
            if (n.HasValue("seat")) m.seat = n.GetValue("seat");
            // The offset is read as a Vector3 by TryGetValue. Left absent, it stays at
            // Vector3.zero.
            n.TryGetValue("seatOffset", ref m.seatOffset);
            n.TryGetValue("mountRange", ref m.mountRange); n.TryGetValue("requireAsleep", ref m.requireAsleep);
            if (n.HasValue("requiredTrait")) m.requiredTrait = n.GetValue("requiredTrait");
            n.TryGetValue("walkSpeed", ref m.walkSpeed); n.TryGetValue("runSpeed", ref m.runSpeed);
            n.TryGetValue("turnRate", ref m.turnRate); n.TryGetValue("bags", ref m.bags);
            n.TryGetValue("bagStack", ref m.bagStack);
            return m;
        }
    }

    /// <summary>
    /// Digging and tunnelling timings. The time spent underground is bounded by minUnderground and
    /// maxUnderground, which Parse reads without ordering checks.
    /// </summary>
    public class BurrowInfo
    {
        public float digTime = 1.5f;
        public float emergeTime = 1.2f;
        public float depth = 1.8f;
        public float minUnderground = 6f, maxUnderground = 12f;
        public float tunnelSpeed = 4f;
        /// <summary>
        /// An RGB colour with alpha left at Unity's default of 1. A config colour replaces it whole
        /// through TryGetValue.
        /// </summary>
        public Color moundColor = new Color(0.85f, 0.87f, 0.9f);
        public float moundLife = 90f;
        public static BurrowInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var b = new BurrowInfo();
            n.TryGetValue("digTime", ref b.digTime); n.TryGetValue("emergeTime", ref b.emergeTime);
            n.TryGetValue("depth", ref b.depth);
            n.TryGetValue("minUnderground", ref b.minUnderground); n.TryGetValue("maxUnderground", ref b.maxUnderground);
            n.TryGetValue("tunnelSpeed", ref b.tunnelSpeed);
            n.TryGetValue("moundColor", ref b.moundColor); n.TryGetValue("moundLife", ref b.moundLife);
            return b;
        }
    }

    /// <summary>
    /// Settings for a diving pass at a target. Every field is optional and read through TryGetValue
    /// over the defaults.
    /// </summary>
    public class FlybyInfo
    {
        public float detectRange = 300f;
        public float diveSpeed = 22f;
        public float passHeight = 4f;
        public float screechDistance = 25f;
        public float passDuration = 1.8f;
        public float retreatSpeed = 18f;
        public float climbRate = 7f;
        /// <summary>
        /// True by default; the config key of the same name can switch it off.
        /// </summary>
        public bool singlePass = true;
        public float cooldown = 90f;
        public static FlybyInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var f = new FlybyInfo();
            n.TryGetValue("detectRange", ref f.detectRange); n.TryGetValue("diveSpeed", ref f.diveSpeed);
            n.TryGetValue("passHeight", ref f.passHeight); n.TryGetValue("screechDistance", ref f.screechDistance);
            n.TryGetValue("passDuration", ref f.passDuration); n.TryGetValue("retreatSpeed", ref f.retreatSpeed);
            n.TryGetValue("climbRate", ref f.climbRate); n.TryGetValue("singlePass", ref f.singlePass);
            n.TryGetValue("cooldown", ref f.cooldown);
            return f;
        }
    }

    /// <summary>
    /// Sound clip names plus shared playback settings. The clip fields are strings that stay null
    /// when their key is absent, since they are read with GetValue rather than TryGetValue.
    /// </summary>
    public class SoundInfo
    {
        public string idle;
        public string alert;
        public string attack;
        public string flee;
        public string flyby;
        public string dig;
        public string roar;        // falls back to alert
        /// <summary>
        /// The field name differs from its config key, so searching configs for throwSound finds
        /// nothing; the key is read on the Parse line that assigns throwSound.
        /// </summary>
        public string throwSound;  // config key: throw
        public string impact;
        public string footstep;
        /// <summary>
        /// Zero by default, unlike idleInterval. Only a configured value changes it.
        /// </summary>
        public float stepInterval = 0f;
        public float idleInterval = 25f, volume = 1f, range = 250f, pitch = 1f;
        public static SoundInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var s = new SoundInfo();
            s.idle = n.GetValue("idle"); s.alert = n.GetValue("alert"); s.attack = n.GetValue("attack");
            s.flee = n.GetValue("flee"); s.flyby = n.GetValue("flyby"); s.dig = n.GetValue("dig");
            // The fallback depends on order: alert is assigned on the line above, so it is already
            // set when roar is missing. If both keys are absent, roar stays null.
            s.roar = n.GetValue("roar") ?? s.alert; s.throwSound = n.GetValue("throw");
            s.impact = n.GetValue("impact"); s.footstep = n.GetValue("footstep");
            n.TryGetValue("stepInterval", ref s.stepInterval);
            n.TryGetValue("idleInterval", ref s.idleInterval); n.TryGetValue("volume", ref s.volume);
            n.TryGetValue("range", ref s.range); n.TryGetValue("pitch", ref s.pitch);
            return s;
        }
    }

    /// <summary>
    /// Projectile-throw settings: range band, launch speed, timing, the hand transform the
    /// projectile leaves from, and the projectile's size, mass, aim lead, spread and colour.
    /// </summary>
    public class ThrowInfo
    {
        /// <summary>
        /// Parse reads the two bounds independently and does not swap them if they are given in the
        /// wrong order.
        /// </summary>
        public float minRange = 35f, maxRange = 260f;
        public float launchSpeed = 55f;
        public float cooldown = 10f, duration = 4f;
        public float releaseTime = 0.62f;
        /// <summary>
        /// The HasValue guard in Parse keeps "handL" when no hand key is given.
        /// </summary>
        public string hand = "handL";
        public Vector3 releaseOffset = new Vector3(0, 0, 0);
        public float radius = 1.6f, mass = 6f;
        public float lead = 1f;
        public float spread = 4f;
        public Color color = new Color(0.42f, 0.4f, 0.36f);
        public static ThrowInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var t = new ThrowInfo();
            n.TryGetValue("minRange", ref t.minRange); n.TryGetValue("maxRange", ref t.maxRange);
            n.TryGetValue("launchSpeed", ref t.launchSpeed); n.TryGetValue("cooldown", ref t.cooldown);
            n.TryGetValue("duration", ref t.duration); n.TryGetValue("releaseTime", ref t.releaseTime);
            if (n.HasValue("hand")) t.hand = n.GetValue("hand");
            n.TryGetValue("releaseOffset", ref t.releaseOffset);
            n.TryGetValue("radius", ref t.radius); n.TryGetValue("mass", ref t.mass);
            n.TryGetValue("lead", ref t.lead); n.TryGetValue("spread", ref t.spread);
            n.TryGetValue("color", ref t.color);
            return t;
        }
    }

    /// <summary>
    /// Roar timing and reach. All four values are plain floats overwritten only when present.
    /// </summary>
    public class RoarInfo
    {
        public float duration = 3.5f, cooldown = 30f;
        public float range = 400f;
        public float scareRadius = 150f;
        public static RoarInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var r = new RoarInfo();
            n.TryGetValue("duration", ref r.duration); n.TryGetValue("cooldown", ref r.cooldown);
            n.TryGetValue("range", ref r.range); n.TryGetValue("scareRadius", ref r.scareRadius);
            return r;
        }
    }

    /// <summary>
    /// Light-related settings. message is read with GetValue and no fallback, so it is null when
    /// absent, unlike BurstInfo and MetamorphInfo, which default to "".
    /// </summary>
    public class LightInfo
    {
        public string message;
        public float range = 250f;
        public float aggroTime = 20f;
        /// <summary>
        /// Defaults to -1, and Parse copies any configured value without adjustment.
        /// </summary>
        public float chaseSpeed = -1f;
        public bool darkOnly = true;
        /// <summary>
        /// Paired with darkOnly; both come from keys of the same name.
        /// </summary>
        public float darkDepth = 60f;
        public static LightInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var l = new LightInfo { message = n.GetValue("message") };
            n.TryGetValue("range", ref l.range); n.TryGetValue("aggroTime", ref l.aggroTime);
            n.TryGetValue("chaseSpeed", ref l.chaseSpeed);
            n.TryGetValue("darkOnly", ref l.darkOnly);
            n.TryGetValue("darkDepth", ref l.darkDepth);
            return l;
        }
    }

    /// <summary>
    /// Jump arc and trigger settings. height and length describe the arc and duration its time, and
    /// the rest decide when a leap is tried.
    /// </summary>
    public class LeapInfo
    {
        public float height = 3f;
        public float length = 12f;
        public float duration = 1.6f;
        public float chance = 0.15f;
        public bool whenFleeing = true;
        public float cooldown = 8f;      // between leaps
        public static LeapInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var l = new LeapInfo();
            n.TryGetValue("height", ref l.height); n.TryGetValue("length", ref l.length);
            n.TryGetValue("duration", ref l.duration); n.TryGetValue("chance", ref l.chance);
            n.TryGetValue("whenFleeing", ref l.whenFleeing); n.TryGetValue("cooldown", ref l.cooldown);
            return l;
        }
    }

    /// <summary>
    /// Predator settings naming a prey lifeform by string. def holds the matching definition once
    /// something resolves it; Parse leaves it null.
    /// </summary>
    public class HuntInfo
    {
        public string prey;                          // lifeform name to hunt
        public LifeformDef def;                      // resolved
        public float range = 80f;
        public float interval = 45f;
        public float chance = 0.6f;
        public float eatTime = 6f;
        /// <summary>
        /// Defaults to -1, and Parse copies configured values unchanged.
        /// </summary>
        public float reach = -1f;
        public string message = "";
        public static HuntInfo Parse(ConfigNode n)
        {
            // IsNullOrEmpty rejects both a missing prey key and an empty one. HarvestInfo tests
            // only presence.
            if (n == null || string.IsNullOrEmpty(n.GetValue("prey"))) return null;
            var h = new HuntInfo { prey = n.GetValue("prey") };
            n.TryGetValue("range", ref h.range); n.TryGetValue("interval", ref h.interval);
            n.TryGetValue("chance", ref h.chance); n.TryGetValue("eatTime", ref h.eatTime);
            n.TryGetValue("reach", ref h.reach);
            // The HasValue guard keeps message as "" instead of null.
            if (n.HasValue("message")) h.message = n.GetValue("message");
            return h;
        }
    }

    /// <summary>
    /// Settings for a host that spawns members of another species, naming that species by string.
    /// def is left null by Parse.
    /// </summary>
    public class ColonyInfo
    {
        public string species;                       // lifeform name to spawn
        public LifeformDef def;                      // resolved
        public int min = 4;
        public int max = 8;
        public float perchHeight = 10f;
        public float perchRadius = 5f;
        public float perchDrop = 0.03f;
        public float orbitRadius = 25f;
        public float orbitHeight = 15f;
        public float tendrilDepth = 30f;
        public float tendrilRadius = 15f;
        public float sortieChance = 0.5f;
        public float preyChance = 0.15f;
        public float regrowTime = 90f;
        public float swarmDistance = 80f;
        public string feedMessage = "";
        public static ColonyInfo Parse(ConfigNode n)
        {
            // Like HuntInfo, a missing or empty species discards the whole block.
            if (n == null || string.IsNullOrEmpty(n.GetValue("species"))) return null;
            var c = new ColonyInfo { species = n.GetValue("species") };
            n.TryGetValue("min", ref c.min); n.TryGetValue("max", ref c.max);
            // Only max moves to satisfy min <= max. For example, min 6 and max 4 become 6 and 6;
            // min is never lowered. The check runs before the other keys are read, but those keys
            // do not touch min or max.
            if (c.max < c.min) c.max = c.min;
            n.TryGetValue("perchHeight", ref c.perchHeight);
            n.TryGetValue("perchRadius", ref c.perchRadius);
            n.TryGetValue("perchDrop", ref c.perchDrop);
            n.TryGetValue("orbitRadius", ref c.orbitRadius);
            n.TryGetValue("orbitHeight", ref c.orbitHeight);
            n.TryGetValue("tendrilDepth", ref c.tendrilDepth);
            n.TryGetValue("tendrilRadius", ref c.tendrilRadius);
            n.TryGetValue("sortieChance", ref c.sortieChance);
            n.TryGetValue("preyChance", ref c.preyChance);
            n.TryGetValue("regrowTime", ref c.regrowTime);
            n.TryGetValue("swarmDistance", ref c.swarmDistance);
            // The ?? "" keeps feedMessage non-null when the key is absent.
            c.feedMessage = n.GetValue("feedMessage") ?? "";
            return c;
        }
    }

    /// <summary>
    /// A transformation into another lifeform, named by into. intoDef is left null by Parse.
    /// </summary>
    public class MetamorphInfo
    {
        public string into;                          // lifeform it becomes
        public LifeformDef intoDef;                  // resolved
        public float chance = 0.02f;                 // per behaviour tick
        public float watchRange = 1500f;
        public float swellTime = 15f;
        public float swellScale = 2.5f;
        public float riseSpeed = 3f;
        public string message = "";                  // popup as it starts
        public static MetamorphInfo Parse(ConfigNode n)
        {
            // A missing or empty into value discards the block, the same as prey and species.
            if (n == null || string.IsNullOrEmpty(n.GetValue("into"))) return null;
            var m = new MetamorphInfo { into = n.GetValue("into") };
            n.TryGetValue("chance", ref m.chance); n.TryGetValue("watchRange", ref m.watchRange);
            n.TryGetValue("swellTime", ref m.swellTime); n.TryGetValue("swellScale", ref m.swellScale);
            n.TryGetValue("riseSpeed", ref m.riseSpeed);
            // Falls back to "" so message is never null after Parse.
            m.message = n.GetValue("message") ?? "";
            return m;
        }
    }

    /// <summary>
    /// Trigger distance, effect duration and regrow delay for a burst. All are optional over the
    /// defaults.
    /// </summary>
    public class BurstInfo
    {
        public float triggerRange = 2.5f;
        public float duration = 1.2f;
        public float regrowTime = 300f;
        public string message = "";
        public static BurstInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var b = new BurstInfo();
            n.TryGetValue("triggerRange", ref b.triggerRange); n.TryGetValue("duration", ref b.duration);
            n.TryGetValue("regrowTime", ref b.regrowTime);
            // Falls back to "" so message is never null after Parse.
            b.message = n.GetValue("message") ?? "";
            return b;
        }
    }

    /// <summary>One additional particle source on a creature.</summary>
    public class EmitterInfo
    {
        public bool underwaterOnly;
        public bool surfaceOnly;
        public string kind = "Motes";
        public string transform = ""; public Vector3 offset;
        public EmitWhen when = EmitWhen.Always;
        public float rate = 10f, lifetime = 3f, speed = .5f, size = .3f, sizeGrow = 1.5f, radius = .5f, gravity = 0f;
        public Color color = new Color(1, 1, 1, .6f), colorEnd = new Color(1, 1, 1, 0);
        public int burst = 0; // >0 overrides rate
        /// <summary>
        /// Expects a non-null node: unlike the other Parse methods it has no null guard, and it
        /// always returns an instance.
        /// </summary>
        public static EmitterInfo Parse(ConfigNode n)
        {
            var e = new EmitterInfo();
            if (n.HasValue("kind")) e.kind = n.GetValue("kind");
            // An absent transform key becomes "" rather than null.
            e.transform = n.GetValue("transform") ?? "";
            n.TryGetValue("offset", ref e.offset);
            // The when key goes through ParseEnum with Always as the fallback.
            e.when = XenoDatabase.ParseEnum(n.GetValue("when"), EmitWhen.Always);
            n.TryGetValue("rate", ref e.rate); n.TryGetValue("burst", ref e.burst);
            n.TryGetValue("lifetime", ref e.lifetime); n.TryGetValue("speed", ref e.speed);
            n.TryGetValue("size", ref e.size); n.TryGetValue("sizeGrow", ref e.sizeGrow); n.TryGetValue("radius", ref e.radius);
            n.TryGetValue("gravity", ref e.gravity); n.TryGetValue("color", ref e.color); n.TryGetValue("colorEnd", ref e.colorEnd);
            // The two flags are read independently, and nothing prevents both from being set.
            n.TryGetValue("underwaterOnly", ref e.underwaterOnly); n.TryGetValue("surfaceOnly", ref e.surfaceOnly);
            return e;
        }
    }

    /// <summary>
    /// Plain record for a microbe entry, with no Parse of its own. parentClade and iconTex are
    /// links set outside this class.
    /// </summary>
    public class MicrobeDef
    {
        public string name, category, homePlanet, flavorText, icon, hazard, situation;
        public string[] biomes = new string[0];
        public float scienceValue;
        public string[] consumes = new string[0];
        public CladeDef parentClade;
        public Texture2D iconTex;
        /// <summary>Anything but the junk categories: debris and unclassifieds are not living things.</summary>
        public bool IsLife { get { return category != "Debris" && category != "Unknown"; } }
        /// <summary>
        /// Fossil is not one of the categories IsLife excludes, so a microfossil reports true for
        /// both IsLife and IsMicrofossil. Both properties use case-sensitive string comparison.
        /// </summary>
        public bool IsMicrofossil { get { return category == "Fossil"; } }
    }

    /// <summary>
    /// Definition of a lair site: placement on a body, model and door animation names, residents
    /// and flocks, ranges, discovery text and terrain-fitting values. The resolved fields
    /// celestialBody, residentDef and flockDef are plain links with no setup here.
    /// </summary>
    public class LairDef
    {
        public string name, displayName, body, description;
        public string model, resident, flock;
        public double latitude, longitude;
        public bool underwater;
        public float surveyRadius;
        public bool lightsNightOnly;
        public bool nightAbandoned;
        public float glowPulse;
        public float detailRange;
        public float scatterClearRadius;
        public CelestialBody celestialBody;
        public LifeformDef residentDef, flockDef;
        public float detailRangeSmall;
        public string residentVariant;
        public float catalogueScience;
        public HoardInfo hoard;
        public ForestDef forest;
        public float searchRadius = 6000f;
        public float minAltitude = 50f;
        public float maxAltitude = 3000f;
        public float footprint = 70f;
        public float sink = .6f;
        public float heading = -1f;                  // <0: any bearing will do
        /// <summary>
        /// Three nested distances by default: resident 3500, load 12000, and on the next line
        /// discover 30000.
        /// </summary>
        public float loadRange = 12000f, residentRange = 3500f;
        public float discoverRange = 30000f;
        public float leash = 450f;
        public string doorOpenAnim = "open", doorCloseAnim = "close";
        public string entrance = "entrance", den = "den", pen = "pen";
        public int flockMin = 3, flockMax = 5;
        public bool waypoint = true;
        public float scienceValue = 40f;
        public string surveyText = "", discoverMessage = "";
        public bool anomaly = true;
        public float dayGlow = 1f;
        public float swayAngle = 4f;
        public bool clearScatters = true;
        public float conformLift = 0.25f;
        public float conformRayLift = 0.03f;
        public float conformRefineRange = 1500f;
        /// <summary>
        /// The list reference is readonly, but its contents are not, so entries are added to it in
        /// place.
        /// </summary>
        public readonly List<LairFlock> flocks = new List<LairFlock>();
    }

    /// <summary>
    /// One flock group attached to a lair, naming its lifeform by string. def starts null, and min
    /// and max default to 1 and 3.
    /// </summary>
    public class LairFlock
    {
        public string lifeform;
        public LifeformDef def;                       // resolved
        public string at;
        public float leash;
        public string variant;
        public int min = 1;
        public int max = 3;
        public float spread = 30f;
    }

    /// <summary>
    /// Per-world biosphere record naming its root and microbe clades by string.
    /// </summary>
    public class BiosphereDef
    {
        public string name, body, displayName, description, rootClade, microbeClade;
        public bool extinct;
        public string url;
        /// <summary>Per-world multiplier on spawn counts. Default 1.</summary>
        public float spawnDensity = 1f;
    }

    /// <summary>A node of the taxonomy tree.</summary>
    public class CladeDef
    {
        public string name, displayName, rank, parent, biosphere, description, era;
        public Color color = new Color(.6f, .8f, .6f);
        public string[] microbeNames = new string[0];
        public string[] microbeCategories = new string[0];

        /// <summary>
        /// Readonly references only: the lists are filled in place, and the fields cannot be
        /// pointed at new lists.
        /// </summary>
        public readonly List<MicrobeDef> microbes = new List<MicrobeDef>();
        public readonly List<CladeDef> childClades = new List<CladeDef>();
        public readonly List<LifeformDef> species = new List<LifeformDef>();
        public bool grouping;
        public CladeDef parentClade;
        public int depth;
        /// <summary>
        /// Starts at 2 here, while PanspermiaDef starts its own threshold at 3.
        /// </summary>
        public int revealThreshold = 2;
    }

    /// <summary>
    /// Full definition of a creature. The nullable option blocks from the Parse methods above hang
    /// off it, alongside spawn, movement and naming fields and a few derived properties.
    /// </summary>
    public class LifeformDef
    {
        public string name, displayName, scientificName, clade, body, description;
        public string silhouette;  // XenoTextures name
        public string portrait;
        public ProceduralLook look;
        public Habitat habitat = Habitat.Ground;
        public Temperament temperament = Temperament.Skittish;
        public ActivityTime activeTime = ActivityTime.Any;
        public string[] biomes = new string[0];
        public float rarity = 1f, territoryChance = .6f;
        public int minGroup = 1, maxGroup = 1;
        public float size = 1f, speed = 2f, fleeSpeed = 6f, fleeDistance = 30f, alertDistance = 60f;
        public float minAltitude = 10f, maxAltitude = 80f;
        public float scienceValue = 10f;
        public ModelInfo model;
        public FlightInfo flight;
        public SleepInfo sleep;
        public AttackInfo attack;
        public HealthInfo health;
        public AggroInfo aggro;
        public SporeInfo spores;
        public MountInfo mount;
        public HarvestInfo harvest;
        public BurrowInfo burrow;
        public FlybyInfo flyby;
        public SoundInfo sounds;
        public ThrowInfo throwing;
        public RoarInfo roar;
        public StompInfo stomp;
        public GrabInfo grab;
        public LightInfo light;
        public LeapInfo leap;
        public BurstInfo burst;
        public bool unique;
        public bool sessile;
        public string guideCategory;
        public bool seafloor;
        public bool amphibious; public bool walkOnWater;
        public bool swims;
        public string lifeStageOf;
        public LifeformDef adultDef;
        public ColonyInfo colony;
        public HuntInfo hunt;
        public DragonInfo dragon;
        public MetamorphInfo metamorph;
        /// <summary>
        /// Left at 0 unless set elsewhere, as is despawnDistance below; DespawnDistance treats any
        /// value that is not positive as unset.
        /// </summary>
        public float spawnDistanceMin, spawnDistanceMax;
        public float despawnDistance;
        public float maxWadeDepth;
        public LifeformDef colonyHost;
        public bool swarm;
        public CladeDef parentClade;
        public CelestialBody celestialBody;
        /// <summary>
        /// Private cache for silhouetteTex; porTex does the same for portraitTex.
        /// </summary>
        private Texture2D silTex;
        private Texture2D porTex;
        public float observeRange = -1;     // <0 → XenoSettings.DefaultObserveRange
        public readonly List<ModelInfo> variants = new List<ModelInfo>();
        public string bdaTarget = "auto";
        public float bdaHeat = 0f, bdaRCS = 0f;
        public int bdaGPS = -1;
        public readonly List<EmitterInfo> emitters = new List<EmitterInfo>();
        public readonly List<PlumeInfo> plumes = new List<PlumeInfo>();
        public float swimSpeed = -1f;
        public float waterline = -1;
        public float groupSpread = 0;
        public bool circling = true;
        public float turnRate = 0;
        public float meander = -1;
        public float maxSlope = 0;
        public float maxClimbRate = 0;
        public float cruiseChangeMin = 5, cruiseChangeMax = 15;
        public string[] diet = new string[0];
        public string lifeStage = "";
        /// <summary>
        /// Readonly list filled in place. adultDef and lifeStageOf are the matching fields on the
        /// other side of that relation.
        /// </summary>
        public readonly List<LifeformDef> juveniles = new List<LifeformDef>();
        public float farSpawnChance = .05f;
        public string farSpawnMessage = "";

        /// <summary>
        /// Lazy lookup: the first read calls XenoTextures.Get and caches the result. If Get returns
        /// null, nothing is cached, so every later read calls Get again.
        /// </summary>
        public Texture2D silhouetteTex { get { return silTex ?? (silTex = XenoTextures.Get(silhouette)); } }
        public Texture2D portraitTex { get { return porTex ?? (porTex = XenoTextures.Get(portrait)); } }
        /// <summary>
        /// Only a strictly positive value is used. Both 0 and the default -1 fall back to
        /// XenoSettings.DefaultObserveRange.
        /// </summary>
        public float ObserveRange { get { return observeRange > 0 ? observeRange : XenoSettings.DefaultObserveRange; } }
        /// <summary>
        /// An empty biomes array means every biome matches. Otherwise the argument is normalised by
        /// XenoDatabase.NormBiome and compared exactly against each stored entry, which is not
        /// normalised here, with "any" as a wildcard. For example, biomes {"shores"} matches only
        /// if NormBiome returns "shores".
        /// </summary>
        public bool LivesInBiome(string biome)
        {
            if (biomes.Length == 0) return true;
            var b = XenoDatabase.NormBiome(biome);
            for (int i = 0; i < biomes.Length; i++) if (biomes[i] == b || biomes[i] == "any") return true;
            return false;
        }

        /// <summary>
        /// Same fallback rule as ObserveRange: 0 or less gives XenoSettings.DespawnRadius.
        /// </summary>
        public float DespawnDistance { get { return despawnDistance > 0 ? despawnDistance : XenoSettings.DespawnRadius; } }
        /// <summary>
        /// The checks run in order and the first match wins. A swarm weighs 0 even if it also has a
        /// colonyHost, a colony member weighs 0.1, a lifeform whose maxGroup is 8 or more weighs
        /// 0.25, and anything else weighs 1. For example, maxGroup 10 with no swarm or host gives
        /// 0.25.
        /// </summary>
        public float CapWeight {
            get {
                if (swarm) return 0;
                if (colonyHost != null) return .1f;
                return maxGroup >= 8 ? .25f : 1;
            }
        }
    }

    /// <summary>
    /// Definition of a fossil find: what it is, where it appears, who may study it and at what
    /// range, and text and art shown for it. It shares the cached texture pattern with LifeformDef.
    /// </summary>
    public class FossilDef
    {
        public string name, displayName, body, description, kind;
        public string silhouette, portrait;
        public ModelInfo model;
        public CelestialBody celestialBody;
        private Texture2D silTex;
        private Texture2D porTex;
        public string[] biomes = new string[0], evidenceFor = new string[0];
        public int evidence = 1;
        public string ageText = "";
        public FossilForm form = FossilForm.Shell;
        public Color color = new Color(.75f, .7f, .6f);
        public float rarity = 1f, size = 1f;
        /// <summary>
        /// Defaults to "Scientist", while MountInfo's requiredTrait defaults to "".
        /// </summary>
        public string requiredTrait = "Scientist";
        public int minLevel;
        public float studyTime = 20f, scienceValue = 15f;
        public bool landmark, unique;
        /// <summary>
        /// NaN marks an unset coordinate. NaN compares unequal to everything, itself included, so
        /// any test for it must use double.IsNaN.
        /// </summary>
        public double searchLat = double.NaN, searchLon = double.NaN;
        public float searchRadius;
        public float footprint = 1000;
        public float loadRange = 40000, discoverRange = 25000, studyRange = 40;
        public float beaconSize = 3;
        /// <summary>
        /// Negative by default, matching LairDef's heading, whose comment reads a negative value as
        /// any bearing.
        /// </summary>
        public double heading = -1;
        public string discoverMessage = "";
        public readonly List<Vector3> studyPoints = new List<Vector3>();

        public Texture2D silhouetteTex { get { return silTex ?? (silTex = XenoTextures.Get(silhouette)); } }
        public Texture2D portraitTex { get { return porTex ?? (porTex = XenoTextures.Get(portrait)); } }
        /// <summary>
        /// A non-empty kind wins. Otherwise the FossilForm enum name is shown, for example "Shell"
        /// with the defaults.
        /// </summary>
        public string KindLabel { get { return string.IsNullOrEmpty(kind) ? form.ToString() : kind; } }
        /// <summary>
        /// Same matching rule as LifeformDef.LivesInBiome: an empty list matches everything, and
        /// "any" is a wildcard against the normalised biome.
        /// </summary>
        public bool InBiome(string biome)
        {
            if (biomes.Length == 0) return true;
            var b = XenoDatabase.NormBiome(biome);
            for (int i = 0; i < biomes.Length; i++) if (biomes[i] == b || biomes[i] == "any") return true;
            return false;
        }
    }

    /// <summary>Evidence the world was seeded by life from outside.</summary>
    public class PanspermiaDef
    {
        /// <summary>
        /// The relationship is given by name in sourceClade, targetBiosphere and targetClade. The
        /// linked objects source, targetCladeDef and target below have no setup in this class.
        /// </summary>
        public string name, displayName, description, sourceClade, targetBiosphere, targetClade, mechanism, ageText;
        public string[] microbeEvidence = new string[0];
        public int revealThreshold = 3;
        public CladeDef source, targetCladeDef;
        public BiosphereDef target;
    }
}
