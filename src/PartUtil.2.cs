/*
 * Three part modules let a vessel detect wildlife and turn what it finds into science, with
 * PartUtil supplying the shared power and underwater checks. The telephoto camera rescans every
 * half second for the best-scoring creature in line of sight, slews a pan and tilt gimbal toward
 * it each frame, and photographs it after a lock delay. The hydrophone, while deep enough in an
 * ocean, pays for power and then combines live swimmers with species from a ring grid of sample
 * points. The camera's automatic shots and the hydrophone record each species and biome pair once
 * per module instance. The containment unit keeps caught specimens alive on power and reports them
 * as science data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
	internal static class PartUtil
	{
		/// <summary>
		/// Requests perSecond times dt of ElectricCharge and counts the draw as successful if at
		/// least 95% arrives. For example, 0.06 EC/s over 0.5 s needs 0.03 and passes on 0.0285 or
		/// more. A rate of zero or less makes no request and returns true.
		/// </summary>
		public static bool DrawEC(Part p, double perSecond, double dt)
		{
			if (perSecond <= 0)
				return true;
			var need = perSecond * dt;
			var got = p.RequestResource("ElectricCharge", need);
			return got >= need * 0.95;
		}

		public static string Biome(CelestialBody b, double lat, double lon)
		{
			return Geo.Biome(b, lat, lon);
		}

		public static bool Underwater(CreatureController c)
		{
			// A creature counts as underwater if its habitat is Underwater, if it is a Water
			// species with alt below -0.3, or if any creature's alt is below -0.5.
			return c.def.habitat == Habitat.Underwater
				|| (c.def.habitat == Habitat.Water && c.alt < -0.3)
				|| c.alt < -0.5;
		}
	}

	/// <summary>
	/// Wildlife telephoto camera. Slews to track creatures and photographs them.
	/// </summary>
	public class ModuleXenoTracker : PartModule
	{
		[KSPField] public float range = 1500f;
		[KSPField] public float maxHeight = 6000f;
		[KSPField] public float ecPerSecond = 0.06f;
		[KSPField] public float lockTime = 3f;
		[KSPField] public float scienceMultiplier = 0.6f;
		[KSPField] public float slewRate = 60f;
		[KSPField] public float minTilt = -20f;
		[KSPField] public float maxTilt = 100f;
		[KSPField] public string panTransform = "pan";
		[KSPField] public string tiltTransform = "tilt";
		[KSPField] public string lensTransform = "lens";
		[KSPField] public string experimentID = "xenoTelephoto";

		/// <summary>
		/// When off, targets are still locked and tracked, but only manual Photograph shots are
		/// taken.
		/// </summary>
		[KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Auto-track"), UI_Toggle(disabledText = "Off", enabledText = "On")]
		public bool autoTrack = true;

		[KSPField(guiActive = true, guiName = "Camera")]
		public string status = "idle";

		Transform pan, tilt, lens;
		/// <summary>
		/// Captured once at start; every aim angle is measured from these poses, and the gimbal
		/// returns to them when idle.
		/// </summary>
		Quaternion panRest, tiltRest;
		/// <summary>
		/// Current lock, kept across scans while it stays in view; lockTimer counts how long it has
		/// been held.
		/// </summary>
		CreatureController target;
		float lockTimer, scanTimer;
		/// <summary>
		/// Species|biome keys photographed by this instance, held only in memory. It stops repeat
		/// automatic shots and pushes already photographed creatures down the ranking.
		/// </summary>
		readonly HashSet<string> shot = new HashSet<string>();

		public override void OnStart(StartState state)
		{
			pan = part.FindModelTransform(panTransform);
			tilt = part.FindModelTransform(tiltTransform);
			// The eye point falls back to the tilt joint, then to the part itself.
			lens = part.FindModelTransform(lensTransform) ?? tilt ?? part.transform;
			if (pan != null) panRest = pan.localRotation;
			if (tilt != null) tiltRest = tilt.localRotation;
		}

		public override string GetInfo()
		{
			return string.Format(
				"Photographs wildlife in line of sight.\n" +
				"<b>Range:</b> {0:F0} m\n" +
				"<b>Works up to:</b> {1:F0} m above ground\n" +
				"<b>Power:</b> {2:F2} EC/s while tracking\n" +
				"<b>Science:</b> {3:P0} of field notes",
				range, maxHeight, ecPerSecond, scienceMultiplier);
		}

		/// <summary>
		/// Tests a point raised a quarter of the creature's size above its origin. Creatures out of
		/// range or Underground are rejected, and creature and lens must be on the same side of the
		/// water (lens altitude below -0.3 counts as submerged). The layer 15 raycast stops short
		/// of the target by half its size, at least 1 m, so geometry right at the creature does not
		/// block; any earlier hit hides it.
		/// </summary>
		bool InView(CreatureController c, Vector3 eye, out float dist)
		{
			var p = c.transform.position + c.transform.up * (c.def.size * 0.25f);
			var d = p - eye;
			dist = d.magnitude;
			if (dist > range || c.state == CreatureState.Underground)
				return false;
			var submerged = vessel.mainBody.GetAltitude(eye) < -0.3;
			if (PartUtil.Underwater(c) != submerged)
				return false;
			RaycastHit hit;
			if (Physics.Raycast(eye, d.normalized, out hit, dist - Mathf.Max(1f, c.def.size * 0.5f), 1 << 15, QueryTriggerInteraction.Ignore))
				return false;
			return true;
		}

		/// <summary>
		/// Scores each visible, unridden creature by distance plus 2000 if its species is already
		/// discovered and 4000 if this camera has shot that species in that biome. For example, an
		/// undiscovered creature at 1400 m scores 1400 and beats a discovered one at 100 m, which
		/// scores 2100. Returns null without a spawner or when nothing is in view.
		/// </summary>
		CreatureController PickTarget(Vector3 eye)
		{
			var spawner = XenoSpawner.Instance;
			if (spawner == null) return null;
			var sc = XenoScenario.Instance;
			CreatureController best = null;
			var bestScore = float.MaxValue;
			foreach (var c in spawner.Creatures)
			{
				if (c == null || c.Ridden) continue;
				float dist;
				if (!InView(c, eye, out dist)) continue;
				var seen = sc != null && sc.IsDiscovered(c.def);
				var photographed = shot.Contains(c.def.name + "|" + c.biome);
				float score = dist + (seen ? 2000f : 0f) + (photographed ? 4000f : 0f);
				if (score < bestScore) { bestScore = score; best = c; }
			}
			return best;
		}

		[KSPEvent(guiActive = true, guiName = "Photograph Target", active = true)]
		public void Photograph()
		{
			// Manual shots bypass the already-photographed check, so they can repeat.
			if (target == null)
				ScreenMessages.PostScreenMessage("The camera has nothing in its sights.", 3f, ScreenMessageStyle.UPPER_LEFT);
			else
				TakePhoto(target, manual: true);
		}

		/// <summary>
		/// Marks the key and reports the observation to the scenario, then passes the species value
		/// scaled by scienceMultiplier to XenoScience.Collect. A short camera message appears only
		/// when there is no scenario or RecordObservation returns false.
		/// </summary>
		void TakePhoto(CreatureController c, bool manual)
		{
			var key = c.def.name + "|" + c.biome;
			if (!manual && shot.Contains(key)) return;
			shot.Add(key);
			var biome = ScienceUtil.GetBiomedisplayName(vessel.mainBody, c.biome);
			var sc = XenoScenario.Instance;
			var fresh = sc != null && sc.RecordObservation(c.def, vessel.vesselName + " (tracking camera)", biome);
			if (!fresh)
				ScreenMessages.PostScreenMessage("Camera: photographed " + c.def.displayName, 3f, ScreenMessageStyle.UPPER_CENTER);
			XenoScience.Collect(this, experimentID, c.def.name, c.def.displayName,
				c.def.scienceValue * scienceMultiplier, c.biome,
				"Telephoto images of " + c.def.displayName + ". " + c.def.description, "Photos stored");
		}

		public void Update()
		{
			if (!HighLogic.LoadedSceneIsFlight || vessel == null || !vessel.loaded) return;
			scanTimer -= Time.deltaTime;
			Vector3 eye = lens != null ? lens.position : part.transform.position;

			// Height checks, power draw, target choice and status run each time scanTimer runs
			// out, every 0.5 s; the lock timer and aiming below run every frame.
			if (scanTimer <= 0)
			{
				scanTimer = 0.5f;
				// On ocean bodies the ground level is never taken below zero, so over sea this is
				// height above the water. For example, altitude 800 over terrain at -300 gives
				// 800, not 1100.
				var alt = vessel.altitude - (vessel.mainBody.ocean ? Math.Max(vessel.terrainAltitude, 0) : vessel.terrainAltitude);
				if (alt > maxHeight)
				{
					target = null;
					status = "too high";
				}
				else if (!PartUtil.DrawEC(part, ecPerSecond, 0.5))
				{
					// Power is drawn only when the height check passes, and only for 0.5 s to
					// match the scan period; a shortfall drops the lock.
					target = null;
					status = "no power";
				}
				else
				{
					float _;
					// A target that stays in view keeps its lock; otherwise a new pick is made and
					// the timer restarts, so lockTime applies to each new target.
					if (target == null || !InView(target, eye, out _))
					{
						target = PickTarget(eye);
						lockTimer = 0;
					}
					if (target == null)
						status = "scanning";
					else
					{
						var dist = (target.transform.position - eye).magnitude;
						var seen = XenoScenario.Instance != null && XenoScenario.Instance.IsDiscovered(target.def);
						// Undiscovered species stay unnamed; the distance is measured to the
						// creature's origin, not to the raised aim point.
						status = string.Format("{0}, {1:F0} m", seen ? target.def.displayName : "unidentified lifeform", dist);
					}
				}
			}

			if (target != null)
			{
				lockTimer += Time.deltaTime;
				// This is reached every frame once the delay has passed, but TakePhoto's key check
				// lets only the first automatic shot per species and biome go through.
				if (autoTrack && lockTimer >= lockTime)
					TakePhoto(target, manual: false);
				Aim(target.transform.position + target.transform.up * (target.def.size * 0.25f));
			}
			else
				Aim(Vector3.zero, rest: true);
		}

		/// <summary>
		/// Turns each joint toward its goal by at most slewRate degrees per second; at 60°/s and 50
		/// fps that is 1.2° per frame. Does nothing unless both joints exist.
		/// </summary>
		void Aim(Vector3 worldTarget, bool rest = false)
		{
			if (pan == null || tilt == null) return;
			var maxStep = slewRate * Time.deltaTime;

			var panTarget = panRest;
			var tiltTarget = tiltRest;
			if (!rest)
			{
				// Pan about the gimbal axis, measuring in the pan's parent frame.
				var local = pan.parent.InverseTransformDirection(worldTarget - pan.position);
				var rel = Quaternion.Inverse(panRest) * local;
				// Yaw is measured about local Z from +Y, with +X negative: a direction along -X
				// gives +90°.
				var yaw = Mathf.Atan2(-rel.x, rel.y) * Mathf.Rad2Deg;
				panTarget = panRest * Quaternion.AngleAxis(yaw, Vector3.forward);

				// Tilt measured after panning, so it follows the moved gimbal.
				var savedPan = pan.localRotation;
				pan.localRotation = panTarget;
				var rel2 = Quaternion.Inverse(tiltRest) * tilt.parent.InverseTransformDirection(worldTarget - tilt.position);
				// Restored at once, so the real pan still moves gradually through RotateTowards
				// below.
				pan.localRotation = savedPan;
				// Pitch runs from +Y toward +Z about local X and is clamped to minTilt..maxTilt,
				// -20° to 100° by default.
				var pitch = Mathf.Clamp(Mathf.Atan2(rel2.z, rel2.y) * Mathf.Rad2Deg, minTilt, maxTilt);
				tiltTarget = tiltRest * Quaternion.AngleAxis(pitch, Vector3.right);
			}

			pan.localRotation = Quaternion.RotateTowards(pan.localRotation, panTarget, maxStep);
			tilt.localRotation = Quaternion.RotateTowards(tilt.localRotation, tiltTarget, maxStep);
		}
	}

	/// <summary>
	/// Ocean microphone: lists what is swimming nearby while submerged.
	/// </summary>
	public class ModuleXenoHydrophone : PartModule
	{
		[KSPField] public float range = 4000f;
		[KSPField] public float minDepth = 1.5f;
		[KSPField] public float ecPerSecond = 0.12f;
		[KSPField] public float scanInterval = 6f;
		/// <summary>
		/// Sample points per ring. Rings start at half of ringStep and are ringStep apart, so
		/// defaults give rings at 250, 750 … 3750 m: 8 rings of 16, or 128 samples per scan.
		/// </summary>
		[KSPField] public int bearings = 16;
		[KSPField] public float ringStep = 500f;
		[KSPField] public float scienceMultiplier = 0.5f;
		[KSPField] public string experimentID = "xenoHydrophone";
		[KSPField] public string lightTransform = "status_light";

		[KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Listening"), UI_Toggle(disabledText = "Off", enabledText = "On")]
		public bool listening = true;

		[KSPField(guiActive = true, guiName = "Hydrophone")]
		public string status = "dry";

		[KSPField(guiActive = true, guiName = "Strongest contact")]
		public string contact = "—";

		/// <summary>
		/// OnStart sets this to 1 s so the first scan comes soon after start; later scans wait
		/// scanInterval.
		/// </summary>
		float timer;
		readonly HashSet<string> heard = new HashSet<string>();
		Transform light;

		public override void OnStart(StartState state)
		{
			light = part.FindModelTransform(lightTransform);
			timer = 1f;
		}

		public override string GetInfo()
		{
			return string.Format(
				"Listens for aquatic life while submerged.\n" +
				"<b>Range:</b> {0:F1} km\n" +
				"<b>Minimum depth:</b> {1:F1} m\n" +
				"<b>Power:</b> {2:F2} EC/s\n" +
				"<b>Science:</b> {3:P0} of field notes",
				range / 1000f, minDepth, ecPerSecond, scienceMultiplier);
		}

		struct Contact { public LifeformDef def; public double dist; public double bearing; public string biome; }

		public void Update()
		{
			if (!HighLogic.LoadedSceneIsFlight || vessel == null || !vessel.loaded) return;
			var body = vessel.mainBody;
			// Negated altitude, so a positive depth means the part is below sea level.
			var depth = -body.GetAltitude(part.transform.position);
			var w = body.ocean && depth >= minDepth;
			if (light != null)
				light.gameObject.SetActive(w && listening && Mathf.Repeat(Time.time, 2f) < 0.25f);

			timer -= Time.deltaTime;
			if (timer > 0) return;
			// The timer restarts before the checks, so a failed check also waits a full interval.
			timer = scanInterval;

			if (!listening) { status = "off"; return; }
			if (!body.ocean) { status = "no ocean here"; return; }
			if (!w) { status = depth <= 0 ? "out of the water" : string.Format("too shallow ({0:F1} m)", depth); return; }
			// A whole interval's power is drawn in one request: 0.12 EC/s × 6 s = 0.72 EC.
			if (!PartUtil.DrawEC(part, ecPerSecond, scanInterval)) { status = "no power"; return; }

			var found = Listen(body);
			status = found.Count == 0 ? "listening, no contacts" : found.Count + " acoustic contact" + (found.Count == 1 ? "" : "s");
			if (found.Count == 0) { contact = "—"; return; }

			// Grid contacts carry their ring radius as distance, so the nearest may be an estimate
			// rather than a live creature.
			var best = found.OrderBy(c => c.dist).First();
			var seen = XenoScenario.Instance != null && XenoScenario.Instance.IsDiscovered(best.def);
			contact = string.Format("{0}, {1:F1} km {2}", seen ? best.def.displayName : "unknown signature",
				best.dist / 1000, Geo.CompassName(best.bearing));

			// Every new pair is recorded and collected, including grid candidates never seen as
			// live creatures.
			foreach (var c in found)
			{
				var key = c.def.name + "|" + c.biome;
				if (heard.Contains(key)) continue;
				heard.Add(key);
				var fresh = XenoScenario.Instance != null && XenoScenario.Instance.RecordObservation(
					c.def, vessel.vesselName + " (hydrophone)", ScienceUtil.GetBiomedisplayName(body, c.biome));
				if (!fresh)
					ScreenMessages.PostScreenMessage(
						string.Format("Hydrophone: {0}, {1:F1} km {2}", c.def.displayName, c.dist / 1000, Geo.CompassName(c.bearing)),
						4f, ScreenMessageStyle.UPPER_CENTER);
				XenoScience.Collect(this, experimentID, c.def.name, c.def.displayName,
					c.def.scienceValue * scienceMultiplier, c.biome,
					"Hydrophone recordings of " + c.def.displayName + ". " + c.def.description, "Recording stored");
			}
		}

		/// <summary>
		/// Builds at most one contact per species. Live water or underwater creatures on this body
		/// within range come first, with straight-line distance from the two offsets Geo.Delta
		/// returns. Candidate species at grid points follow; points whose terrain height is above
		/// -2 are skipped.
		/// </summary>
		List<Contact> Listen(CelestialBody body)
		{
			var found = new Dictionary<string, Contact>();
			var lat = vessel.latitude;
			var lon = vessel.longitude;

			// Animals actually in the water you are sitting in.
			var spawner = XenoSpawner.Instance;
			if (spawner != null)
				foreach (var c in spawner.Creatures)
				{
					if (c == null || c.body != body) continue;
					if (c.def.habitat != Habitat.Water && c.def.habitat != Habitat.Underwater) continue;
					double dn, de;
					Geo.Delta(body, lat, lon, c.lat, c.lon, out dn, out de);
					var d = Math.Sqrt(dn * dn + de * de);
					if (d > range) continue;
					Add(found, new Contact { def = c.def, dist = d, bearing = Geo.Bearing(body, lat, lon, c.lat, c.lon), biome = c.biome });
				}

			// Or anything the grid says could be nearby.
			if (spawner != null)
			{
				for (var r = ringStep * 0.5; r <= range; r += ringStep)
					for (var i = 0; i < bearings; i++)
					{
						// In radians. Each ring is turned half a bearing slot from the one before:
						// with 16 bearings the first ring starts 0.25 slot (5.625°) round and the
						// second 0.75 slot (16.875°), so samples stagger between rings.
						var ang = ((i + r / ringStep * 0.5) / bearings) * Math.PI * 2.0;
						var lat2 = lat;
						var lon2 = lon;
						Geo.Offset(body, ref lat2, ref lon2, Math.Cos(ang) * r, Math.Sin(ang) * r);
						if (Geo.Terrain(body, lat2, lon2) > -2.0)
							continue; // dry land, nothing to hear
						foreach (var def in spawner.CandidatesAt(body, lat2, lon2))
						{
							if (def.habitat != Habitat.Water && def.habitat != Habitat.Underwater)
								continue;
							// A live creature of the same species nearer than this ring replaces
							// the grid contact in Add.
							Add(found, new Contact { def = def, dist = r, bearing = ang * (180.0 / Math.PI), biome = Geo.Biome(body, lat2, lon2) });
						}
					}
			}

			return found.Values.ToList();
		}

		/// <summary>
		/// Contacts are keyed by species name alone, so one species found in two biomes keeps only
		/// the nearer contact; on a tie the first one stays.
		/// </summary>
		static void Add(Dictionary<string, Contact> found, Contact c)
		{
			Contact old;
			if (!found.TryGetValue(c.def.name, out old) || c.dist < old.dist)
				found[c.def.name] = c;
		}
	}

	/// <summary>
	/// Containment unit. Keeps creatures alive for study; lost power
	/// means lost specimens. Acts as a science data container.
	/// </summary>
	public class ModuleXenoContainment : PartModule, IScienceDataContainer
	{
		/// <summary>
		/// volume is fixed at capture; starve counts seconds without power and falls back toward
		/// zero while powered.
		/// </summary>
		public class Specimen
		{
			public string species;
			public string biome;
			public string subjectId;
			public string title;
			public string catcher;
			public double caughtUT;
			public float volume;
			public float starve;
			public bool alive = true;
		}

		[KSPField] public float capacity = 4f;
		[KSPField] public float maxSpecimenSize = 3.5f;
		[KSPField] public float ecPerSpecimen = 0.03f;
		[KSPField] public float survivalTime = 60f;
		[KSPField] public float liveMultiplier = 3f;
		[KSPField] public float deadMultiplier = 1.2f;
		[KSPField] public string experimentID = "xenoSpecimen";

		[KSPField(guiActive = true, guiActiveEditor = true, guiName = "Specimens")]
		public string status = "empty";

		public readonly List<Specimen> specimens = new List<Specimen>();

		/// <summary>
		/// Grows with the cube of size: a 2 m creature takes 0.08 × 8 = 0.64 units, so the default
		/// capacity of 4 holds six.
		/// </summary>
		public static float VolumeOf(LifeformDef d) { return 0.08f * d.size * d.size * d.size; }
		public float Used { get { return specimens.Sum(s => s.volume); } }

		public override string GetInfo()
		{
			return string.Format(
				"Life-supported holding pens for live specimens.\n" +
				"<b>Capacity:</b> {0:F1} units\n" +
				"<b>Largest specimen:</b> {1:F1} m (megafauna will not fit)\n" +
				"<b>Power:</b> {2:F2} EC/s per specimen\n" +
				"<b>Recovery value:</b> {3:F0}x field notes alive, {4:F1}x dead",
				capacity, maxSpecimenSize, ecPerSpecimen, liveMultiplier, deadMultiplier);
		}

		/// <summary>
		/// Returns null if the creature fits, otherwise a reason. Checks run in order: unique or
		/// over 8 m, then over maxSpecimenSize, then room. The 0.0001 tolerance lets sums landing
		/// exactly on capacity fit.
		/// </summary>
		public string WhyNot(LifeformDef d)
		{
			if (d.unique || d.size > 8f)
				return "The " + d.displayName + " is megafauna - it will not fit in a CO-Z unit (and would not appreciate the attempt).";
			if (d.size > maxSpecimenSize)
				return "The " + d.displayName + " is too big for the containment hatch (" + d.size.ToString("F1") + " m, max " + maxSpecimenSize.ToString("F1") + " m).";
			if (Used + VolumeOf(d) > capacity + 0.0001f)
				return "Not enough room: " + VolumeOf(d).ToString("F2") + " units needed, " + (capacity - Used).ToString("F2") + " free.";
			return null;
		}

		/// <summary>
		/// With the experiment defined, gets the subject for this species, situation and biome and
		/// caps it at species value × liveMultiplier × the subject's multiplier. Without it, the
		/// species name serves as the subject id. Specimens start alive with zero starvation.
		/// </summary>
		public void Store(CreatureController c, string catcher)
		{
			var def = c.def;
			var experiment = ResearchAndDevelopment.GetExperiment(experimentID);
			var subjectId = def.name;
			var title = "Live specimen: " + def.displayName;
			if (experiment != null)
			{
				var exp = ScienceUtil.GetExperimentSituation(vessel);
				var subject = ResearchAndDevelopment.GetExperimentSubject(experiment, exp, def.name, def.displayName, c.body, c.biome, ScienceUtil.GetBiomedisplayName(c.body, c.biome));
				subject.scienceCap = def.scienceValue * liveMultiplier * subject.subjectValue;
				subjectId = subject.id;
				title = experiment.experimentTitle + ": " + def.displayName + " (" + c.body.displayName.LocalizeRemoveGender() + ")";
			}
			specimens.Add(new Specimen
			{
				species = def.name,
				biome = c.biome,
				subjectId = subjectId,
				title = title,
				catcher = catcher,
				caughtUT = Planetarium.GetUniversalTime(),
				volume = VolumeOf(def),
			});
			UpdateStatus();
		}

		void UpdateStatus()
		{
			if (specimens.Count == 0)
				status = "empty (0/" + capacity.ToString("F1") + ")";
			else
			{
				var dead = specimens.Count(s => !s.alive);
				status = specimens.Count + (dead > 0 ? ", " + dead + " dead" : "") + " (" + Used.ToString("F1") + "/" + capacity.ToString("F1") + ")";
			}
		}

		public override void OnStart(StartState state)
		{
			UpdateStatus();
		}

		/// <summary>
		/// Each physics step draws ecPerSpecimen for every live specimen over the warp-scaled step.
		/// Success lowers starve by dt, never below zero; failure raises it, and past survivalTime
		/// the specimen dies. For example, 45 s unpowered then 30 s powered leaves starve at 15.
		/// </summary>
		public void FixedUpdate()
		{
			if (!HighLogic.LoadedSceneIsFlight || specimens.Count == 0) return;
			var alive = specimens.Count(s => s.alive);
			if (alive == 0) return;
			var dt = TimeWarp.fixedDeltaTime;
			var got = PartUtil.DrawEC(part, ecPerSpecimen * alive, dt);
			foreach (var s in specimens)
			{
				if (!s.alive) continue;
				s.starve = got ? Mathf.Max(0f, s.starve - dt) : s.starve + dt;
				if (s.starve > survivalTime)
				{
					s.alive = false;
					LifeformDef def;
					XenoDatabase.Lifeforms.TryGetValue(s.species, out def);
					ScreenMessages.PostScreenMessage(
						"<color=#FF8060>CO-Z unit lost power: the " + (def != null ? def.displayName : s.species) + " specimen has died.</color>",
						6f, ScreenMessageStyle.UPPER_LEFT);
					UpdateStatus();
				}
			}
		}

		[KSPEvent(guiActive = true, guiActiveUnfocused = true, externalToEVAOnly = false, unfocusedRange = 6f, guiName = "List Specimens")]
		public void ListSpecimens()
		{
			if (specimens.Count == 0)
				ScreenMessages.PostScreenMessage("The CO-Z unit is empty.", 3f, ScreenMessageStyle.UPPER_LEFT);
			else
				ScreenMessages.PostScreenMessage(string.Join("\n", specimens.Select(x =>
				{
					LifeformDef d;
					XenoDatabase.Lifeforms.TryGetValue(x.species, out d);
					return (d != null ? d.displayName : x.species) + (x.alive ? "" : " (dead)") + ", caught by " + x.catcher;
				}).ToArray()), 6f, ScreenMessageStyle.UPPER_LEFT);
		}

		[KSPEvent(guiActive = true, guiActiveUnfocused = true, externalToEVAOnly = false, unfocusedRange = 6f, guiName = "Release Specimens")]
		public void ReleaseSpecimens()
		{
			if (specimens.Count == 0) return;
			var spawner = XenoSpawner.Instance;
			var released = 0;
			foreach (var s in specimens)
			{
				LifeformDef def;
				// Only live specimens whose species belongs to the vessel's current body are
				// respawned, at a random offset of up to 6 on each axis, and startled in a random
				// direction.
				if (!s.alive || spawner == null || !XenoDatabase.Lifeforms.TryGetValue(s.species, out def) || def.celestialBody != vessel.mainBody)
					continue;
				var lat = vessel.latitude;
				var lon = vessel.longitude;
				Geo.Offset(vessel.mainBody, ref lat, ref lon, UnityEngine.Random.Range(-6f, 6f), UnityEngine.Random.Range(-6f, 6f));
				var c = spawner.Spawn(def, vessel.mainBody, lat, lon);
				if (c != null)
				{
					c.Startle(UnityEngine.Random.Range(0f, 360f));
					released++;
				}
			}
			ScreenMessages.PostScreenMessage(released > 0 ? released + " specimen(s) released. They do not look back." : "Specimens disposed of.", 4f, ScreenMessageStyle.UPPER_LEFT);
			// Every specimen is removed, released or not.
			specimens.Clear();
			UpdateStatus();
		}

		/// <summary>
		/// Missing strings fall back to empty or to the species name, and missing numbers and flags
		/// keep the Specimen defaults. Nodes without a species are dropped.
		/// </summary>
		public override void OnLoad(ConfigNode node)
		{
			specimens.Clear();
			foreach (var n in node.GetNodes("SPECIMEN"))
			{
				var s = new Specimen();
				s.species = n.GetValue("species");
				s.biome = n.GetValue("biome") ?? "";
				s.subjectId = n.GetValue("subjectId") ?? s.species;
				s.title = n.GetValue("title") ?? s.species;
				s.catcher = n.GetValue("catcher") ?? "";
				bool alive = s.alive;
				if (n.TryGetValue("alive", ref alive)) s.alive = alive;
				double caughtUT = s.caughtUT;
				if (n.TryGetValue("caughtUT", ref caughtUT)) s.caughtUT = caughtUT;
				float volume = s.volume;
				if (n.TryGetValue("volume", ref volume)) s.volume = volume;
				float starve = s.starve;
				if (n.TryGetValue("starve", ref starve)) s.starve = starve;
				if (!string.IsNullOrEmpty(s.species)) specimens.Add(s);
			}
			UpdateStatus();
		}

		public override void OnSave(ConfigNode node)
		{
			foreach (var s in specimens)
			{
				var n = node.AddNode("SPECIMEN");
				n.AddValue("species", s.species);
				n.AddValue("biome", s.biome);
				n.AddValue("subjectId", s.subjectId);
				n.AddValue("title", s.title);
				n.AddValue("catcher", s.catcher);
				n.AddValue("alive", s.alive);
				n.AddValue("caughtUT", s.caughtUT);
				n.AddValue("volume", s.volume);
				n.AddValue("starve", s.starve);
			}
			// Science entries are rebuilt from the specimen list at save time.
			foreach (var d in GetData())
				d.Save(node.AddNode("ScienceData"));
		}

		/// <summary>
		/// Each specimen is valued at its species' scienceValue (10 if the species is unknown)
		/// times liveMultiplier or deadMultiplier. A value of 20 gives 60 alive and 24 dead at the
		/// defaults.
		/// </summary>
		public ScienceData[] GetData()
		{
			var data = new List<ScienceData>();
			foreach (var s in specimens)
			{
				LifeformDef def;
				XenoDatabase.Lifeforms.TryGetValue(s.species, out def);
				var value = def != null ? def.scienceValue : 10f;
				var mult = s.alive ? liveMultiplier : deadMultiplier;
				data.Add(new ScienceData(value * mult, 0f, 0f, s.subjectId, s.title + (s.alive ? "" : " (preserved)"), false, part.flightID));
			}
			return data.ToArray();
		}

		public int GetScienceCount() { return specimens.Count; }
		public bool IsRerunnable() { return true; }
		public void ReturnData(ScienceData data) { }
		public void ReviewData() { ListSpecimens(); }
		public void ReviewDataItem(ScienceData data) { ListSpecimens(); }
		/// <summary>
		/// Removes only the first specimen whose subject id matches, so specimens sharing an id go
		/// one per call.
		/// </summary>
		public void DumpData(ScienceData data)
		{
			var match = specimens.FirstOrDefault(x => x.subjectId == data.subjectID);
			if (match != null) specimens.Remove(match);
			UpdateStatus();
		}
	}
}
