/*
 * Builds and runs a cable-car ride between two stations. A parsed definition supplies station and
 * tower positions, and Construct turns them into a closed loop path with cumulative arc lengths.
 * That table lets each gondola's position be computed purely from universal time since
 * construction. Each frame the cars are repositioned; in flight, Boarding watches the active EVA
 * kerbal near a station, queues the next car on a key press and starts a ride. FixedUpdate then
 * pins the kerbal's kinematically frozen parts to the car seat until the far station is reached,
 * and EndRide restores physics.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Settings for one ride; laneHalf and hang keep their defaults because From does not read
    /// them.
    /// </summary>
    public class ZooSkyfariDef
    {
        public int level = 2;
        public int cars = 8;
        public float height = 20f;
        public float speed = 3f;
        public float laneHalf = 1.6f;
        public float hang = 2.6f;
        public readonly List<Vector2> stations = new List<Vector2>();
        public readonly List<Vector2> towers = new List<Vector2>();

        public static ZooSkyfariDef From(ConfigNode n)
        {
            var def = new ZooSkyfariDef();
            n.TryGetValue("level", ref def.level);
            n.TryGetValue("cars", ref def.cars);
            n.TryGetValue("height", ref def.height);
            n.TryGetValue("speed", ref def.speed);
            foreach (ConfigNode station in n.GetNodes("STATION"))
            {
                float x = 0f, z = 0f;
                station.TryGetValue("x", ref x);
                station.TryGetValue("z", ref z);
                def.stations.Add(new Vector2(x, z));
            }
            foreach (ConfigNode tower in n.GetNodes("TOWER"))
            {
                float x = 0f, z = 0f;
                tower.TryGetValue("x", ref x);
                tower.TryGetValue("z", ref z);
                def.towers.Add(new Vector2(x, z));
            }
            // Rejects any definition without exactly two STATION nodes, since the loop runs from
            // stations[0] to stations[1]; towers may be absent.
            return def.stations.Count == 2 ? def : null;
        }
    }

    public class ZooSkyfari : MonoBehaviour
    {
        private ZooSkyfariDef def;
        private ZooBuilder B;
        private float length;
        private float laneLen;
        private float boardS;
        private float alightS;
        private int alightStation;
        private float hintTimer;
        private Vector3 lastSeat;
        private bool haveLast;
        /// <summary>
        /// Universal time at construction; car positions are measured from it, so they advance with
        /// game time rather than with frame count.
        /// </summary>
        private double t0;
        /// <summary>
        /// Closed path: the out lane followed by the reversed back lane. cum holds the distance
        /// from loop[0] to each point, and length adds the closing segment back to loop[0].
        /// </summary>
        private readonly List<Vector3> loop = new List<Vector3>();
        private readonly List<float> cum = new List<float>();
        private readonly List<Transform> cars = new List<Transform>();
        /// <summary>
        /// Index of the car carrying the kerbal, or -1; waitCar is the car chosen for boarding, or
        /// -1.
        /// </summary>
        private int rideCar = -1;
        private int waitCar = -1;
        /// <summary>
        /// Rigidbodies made kinematic during a ride, kept so that Thaw undoes exactly those.
        /// </summary>
        private readonly List<Rigidbody> frozen = new List<Rigidbody>();

        /// <summary>
        /// def and B must be set before Construct, which reads both.
        /// </summary>
        public static ZooSkyfari Build(GameObject parent, ZooBuilder builder, ZooSkyfariDef d)
        {
            var go = new GameObject("Skyfari");
            go.transform.SetParent(parent.transform, false);
            var sky = go.AddComponent<ZooSkyfari>();
            sky.def = d;
            sky.B = builder;
            sky.Construct();
            return sky;
        }

        private Vector3 Flat(Vector2 p, float y)
        {
            return new Vector3(p.x, y, p.y);
        }

        private void Construct()
        {
            Vector2 start = def.stations[0];
            Vector2 end = def.stations[1];
            // Cars hang def.hang below the cable, so a cable height of hang + 0.2 puts a car's
            // base 0.2 above the ground at each station, just over the 0.12-thick platform.
            float low = def.hang + 0.2f;

            // control points: station, ramp, towers, ramp, station
            var nodes = new List<Vector3>();
            // Ramps leave each station 22 units toward the nearest tower, or straight toward the
            // other station when there are no towers, and rise to 60% of tower height; for
            // example, height 20 gives ramps at 12.
            Vector2 dirStart = ((def.towers.Count > 0 ? def.towers[0] : end) - start).normalized;
            Vector2 dirEnd = ((def.towers.Count > 0 ? def.towers[def.towers.Count - 1] : start) - end).normalized;
            nodes.Add(Flat(start, low));
            nodes.Add(Flat(start + dirStart * 22f, def.height * 0.6f));
            foreach (Vector2 tower in def.towers)
                nodes.Add(Flat(tower, def.height));
            nodes.Add(Flat(end + dirEnd * 22f, def.height * 0.6f));
            nodes.Add(Flat(end, low));

            // sagging cable between control points
            var line = new List<Vector3>();
            // Each span is split into 10 steps with a sine dip that peaks mid-span at min(1.5,
            // 1.5% of span length): a 60-unit span sags 0.9, and spans of 100 or more sag 1.5. The
            // line ends with the final node, so it has 10 × (nodes − 1) + 1 points.
            for (int i = 0; i < nodes.Count - 1; i++)
            {
                for (int step = 0; step < 10; step++)
                {
                    float f = step / 10f;
                    Vector3 p = Vector3.Lerp(nodes[i], nodes[i + 1], f);
                    float span = (nodes[i + 1] - nodes[i]).magnitude;
                    p.y -= Mathf.Sin(f * Mathf.PI) * Mathf.Min(1.5f, span * 0.015f);
                    line.Add(p);
                }
            }
            line.Add(nodes[nodes.Count - 1]);

            // two lanes, one each way
            var outLane = new List<Vector3>();
            var backLane = new List<Vector3>();
            for (int i = 0; i < line.Count; i++)
            {
                // The tangent comes from the neighbouring points (clamped at the ends) and is
                // flattened, so the lane offset stays horizontal even on ramps.
                Vector3 along = line[Mathf.Min(i + 1, line.Count - 1)] - line[Mathf.Max(i - 1, 0)];
                along.y = 0f;
                along.Normalize();
                Vector3 side = Vector3.Cross(Vector3.up, along).normalized * def.laneHalf;
                outLane.Add(line[i] + side);
                backLane.Add(line[i] - side);
            }
            // Reversing the back lane makes the loop run out along one side and return along the
            // other, joining near the start station.
            backLane.Reverse();
            loop.AddRange(outLane);
            loop.AddRange(backLane);

            cum.Add(0f);
            for (int i = 1; i < loop.Count; i++)
                cum.Add(cum[i - 1] + (loop[i] - loop[i - 1]).magnitude);
            // Arc length at the last out-lane point, which is the distance from the start station
            // to the end station along the out lane.
            laneLen = cum[outLane.Count - 1];
            // The full loop length includes the 2 × laneHalf gap (3.2 with defaults) that closes
            // from the last back-lane point back to loop[0].
            length = cum[cum.Count - 1] + (loop[0] - loop[loop.Count - 1]).magnitude;

            Material steel = ZooMat.Solid(new Color(0.85f, 0.45f, 0.12f));
            Material dark = ZooMat.Solid(ZooMat.Dark);

            GameObject cables = B.Group("cables", transform);
            for (int i = 0; i < loop.Count; i++)
                B.Beam(cables.transform, "cable", loop[i], loop[(i + 1) % loop.Count], 0.06f, dark, false);

            foreach (Vector2 t in def.towers)
            {
                GameObject towerGroup = B.Group("tower", transform);
                Vector3 along = Vector3.zero;
                // Every tower was added as a node, so a match is found; duplicated tower positions
                // match the first occurrence, and the neighbouring nodes orient the tower along
                // the cable.
                int idx = nodes.FindIndex(c => Mathf.Abs(c.x - t.x) < 0.01f && Mathf.Abs(c.z - t.y) < 0.01f);
                if (idx > 0 && idx < nodes.Count - 1)
                    along = nodes[idx + 1] - nodes[idx - 1];
                along.y = 0f;
                along.Normalize();
                Vector3 across = Vector3.Cross(Vector3.up, along).normalized;
                // Two legs, one per side, lean inward from 2.2 off-centre at the ground to 0.5
                // under the arm.
                for (int side = -1; side <= 1; side += 2)
                    B.Beam(towerGroup.transform, "leg", Flat(t, 0f) + across * 2.2f * side, Flat(t, def.height - 0.6f) + across * 0.5f * side, 0.45f, steel, true);
                B.Beam(towerGroup.transform, "brace", Flat(t, def.height * 0.4f) - across * 1.5f, Flat(t, def.height * 0.4f) + across * 1.5f, 0.25f, steel, false);
                B.Beam(towerGroup.transform, "arm", Flat(t, def.height - 0.3f) - across * (def.laneHalf + 0.6f), Flat(t, def.height - 0.3f) + across * (def.laneHalf + 0.6f), 0.35f, steel, false);
                foreach (int side in new int[] { -1, 1 })
                    B.Cylinder(towerGroup.transform, "sheave", t.x + across.x * def.laneHalf * side, def.height - 0.45f, t.y + across.z * def.laneHalf * side, 0.7f, 0.25f, dark, false);
            }

            for (int si = 0; si < 2; si++)
            {
                Vector2 st = def.stations[si];
                Vector2 dir = si == 0 ? dirStart : dirEnd;
                GameObject station = B.Group("station" + si, transform);
                Vector3 centre = Flat(st, 0f);
                // Yaw comes from the ramp direction so the platform and roof line up with the
                // departing cable.
                float yaw = Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg;
                B.Box(station.transform, "platform", st.x, 0.06f, st.y, 9f, 0.12f, 9f, ZooMat.Solid(new Color(0.55f, 0.5f, 0.44f)), false, false, yaw);
                Vector3 fwd = new Vector3(dir.x, 0f, dir.y);
                Vector3 right = Vector3.Cross(Vector3.up, fwd);
                foreach (int sx in new int[] { -1, 1 })
                {
                    foreach (int sz in new int[] { -1, 1 })
                    {
                        Vector3 post = centre + right * 4.2f * sx + fwd * 4.2f * sz;
                        B.Cylinder(station.transform, "post", post.x, 0f, post.z, 0.35f, def.hang + 2.2f, steel, true);
                    }
                }
                B.Box(station.transform, "roof", st.x, def.hang + 2.4f, st.y, 10f, 0.3f, 10f, ZooMat.Solid(new Color(0.95f, 0.6f, 0.2f)), true, false, yaw);
                Vector3 wheel = centre - fwd * 2.5f;
                B.Cylinder(station.transform, "bullwheel", wheel.x, def.hang + 0.05f, wheel.z, def.laneHalf * 2f + 0.4f, 0.3f, dark, false);
            }

            Material paint = ZooMat.Solid(new Color(0.95f, 0.55f, 0.15f));
            Material glass = ZooMat.Glass(ZooMat.GlassTint);
            // At least one car is built even when cars is zero or negative; CarS divides by
            // cars.Count, so that count must stay above zero.
            for (int i = 0; i < System.Math.Max(1, def.cars); i++)
            {
                Transform car = new GameObject("gondola" + i).transform;
                car.SetParent(transform, false);
                // The hanger bar reaches up to the grip near def.hang, where the cable runs above
                // the car origin.
                Part(car, PrimitiveType.Cube, new Vector3(0f, def.hang * 0.5f + 0.9f, 0f), new Vector3(0.12f, def.hang - 1f, 0.12f), dark, false);
                Part(car, PrimitiveType.Cube, new Vector3(0f, def.hang + 0.1f, 0f), new Vector3(0.4f, 0.25f, 0.8f), dark, false);
                // Only the floor keeps a collider.
                Part(car, PrimitiveType.Cube, new Vector3(0f, 0.05f, 0f), new Vector3(1.6f, 0.1f, 1.9f), paint, true);
                Part(car, PrimitiveType.Cube, new Vector3(0f, 1.85f, 0f), new Vector3(1.7f, 0.12f, 2f), paint, false);
                foreach (int sx in new int[] { -1, 1 })
                {
                    foreach (int sz in new int[] { -1, 1 })
                        Part(car, PrimitiveType.Cube, new Vector3(0.78f * sx, 0.95f, 0.92f * sz), new Vector3(0.08f, 1.8f, 0.08f), paint, false);
                }
                foreach (int sz in new int[] { -1, 1 })
                    Part(car, PrimitiveType.Cube, new Vector3(0f, 0.55f, 0.94f * sz), new Vector3(1.6f, 0.9f, 0.05f), paint, false);
                foreach (int sx in new int[] { -1, 1 })
                    Part(car, PrimitiveType.Cube, new Vector3(0.8f * sx, 1.2f, 0f), new Vector3(0.03f, 1.1f, 1.8f), glass, false);
                cars.Add(car);
            }

            t0 = Planetarium.GetUniversalTime();
            PlaceCars();
        }

        private GameObject Part(Transform car, PrimitiveType t, Vector3 pos, Vector3 scale, Material m, bool collide = false)
        {
            GameObject go = GameObject.CreatePrimitive(t);
            go.transform.SetParent(car, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            go.GetComponent<Renderer>().sharedMaterial = m;
            Collider col = go.GetComponent<Collider>();
            // Non-colliding parts lose their collider; colliding ones go on layer 15 and are
            // registered in Geo.ProbeIgnore, which OnDestroy later undoes.
            if (!collide)
            {
                Destroy(col);
            }
            else
            {
                go.layer = 15;
                Geo.ProbeIgnore.Add(col);
            }
            return go;
        }

        private void OnDestroy()
        {
            Thaw();
            // Includes inactive children so every collider this ride added to Geo.ProbeIgnore is
            // removed.
            foreach (Collider col in GetComponentsInChildren<Collider>(true))
                Geo.ProbeIgnore.Remove(col);
        }

        private void Sample(float s, out Vector3 p, out Vector3 dir)
        {
            // Wraps any distance into [0, length), so callers may pass negative or overlong
            // values.
            s = Mathf.Repeat(s, length);
            // BinarySearch returns the index on an exact hit, or the complement of the insertion
            // point; subtracting one gives the segment start. For example, cum = {0, 5, 12} and s
            // = 7 yields ~2, so i = 1 and the point lies 2/7 of the way from loop[1] to loop[2].
            int i = cum.BinarySearch(s);
            if (i < 0) i = ~i - 1;
            i = Mathf.Clamp(i, 0, loop.Count - 1);
            Vector3 from = loop[i];
            Vector3 to = loop[(i + 1) % loop.Count];
            // The last point's segment runs back to loop[0], with length − cum[last] as its
            // length.
            float seg = (i + 1 < cum.Count ? cum[i + 1] : length) - cum[i];
            p = Vector3.Lerp(from, to, seg > 0.0001f ? (s - cum[i]) / seg : 0f);
            dir = to - from;
            dir.y = 0f;
            // Zero-length segments fall back to forward so that LookRotation gets a valid
            // direction.
            if (dir.sqrMagnitude < 1e-06f) dir = Vector3.forward;
            dir.Normalize();
        }

        private float CarS(int i)
        {
            double elapsed = Planetarium.GetUniversalTime() - t0;
            // Cars are spaced evenly: with length 400 and 8 cars, car i leads car 0 by 50·i, and
            // all of them advance at speed units per second.
            return Mathf.Repeat((float)(elapsed * def.speed) + i * length / cars.Count, length);
        }

        private void PlaceCars()
        {
            for (int i = 0; i < cars.Count; i++)
            {
                Vector3 p, dir;
                Sample(CarS(i), out p, out dir);
                // The car origin sits def.hang below the cable point.
                cars[i].localPosition = B.P(p - Vector3.up * def.hang);
                cars[i].localRotation = Quaternion.LookRotation(B.P(dir), Vector3.up);
            }
        }

        private void Update()
        {
            PlaceCars();
            // Cars move in every scene, but riding is handled only in flight.
            if (HighLogic.LoadedSceneIsFlight) Boarding();
        }

        private Vector3 StationWorld(int i)
        {
            // A point 0.5 above the station, taken into world space through the parent; it serves
            // both for the proximity test and as the drop-off spot.
            return transform.parent.TransformPoint(B.P(Flat(def.stations[i], 0.5f)));
        }

        private void Boarding()
        {
            Vessel eva = FlightGlobals.ActiveVessel;
            // Switching away from an EVA kerbal ends any ride without moving the kerbal and
            // cancels waiting.
            if (eva == null || !eva.isEVA)
            {
                if (rideCar >= 0) EndRide(false);
                waitCar = -1;
                return;
            }
            if (rideCar >= 0) return;

            int at = -1;
            for (int i = 0; i < 2; i++)
            {
                // A station counts within 6 units; if both qualify, station 1 wins because it is
                // checked last.
                if ((eva.GetWorldPos3D() - (Vector3d)StationWorld(i)).magnitude < 6.0) at = i;
            }
            if (at < 0)
            {
                waitCar = -1;
                return;
            }

            // The hint repeats every 6 seconds while the kerbal is at a station and not waiting.
            hintTimer -= Time.deltaTime;
            if (waitCar < 0 && hintTimer <= 0f)
            {
                hintTimer = 6f;
                ScreenMessages.PostScreenMessage(string.Format("<color=#FFC060>Skyfari: press [{0}] to ride to the other station</color>", XenoSettings.MountKey), 5f, ScreenMessageStyle.UPPER_CENTER);
            }

            // The key is ignored while keyboard input is locked or a GUI control has keyboard
            // focus.
            bool keysFree = !InputLockManager.IsLocked(ControlTypes.KEYBOARDINPUT) && GUIUtility.keyboardControl == 0;
            if (waitCar < 0 && keysFree && Input.GetKeyDown(XenoSettings.MountKey))
            {
                // Station 0 boards at the loop start; station 1 boards at loop.Count/2, the first
                // back-lane point, which lies at the end station. The trip ends at laneLen (the
                // end of the out lane) or 0.5 before the loop wraps back to the start.
                boardS = at == 0 ? 0f : cum[loop.Count / 2];
                alightS = at == 0 ? laneLen : length - 0.5f;
                alightStation = 1 - at;
                float best = float.MaxValue;
                for (int i = 0; i < cars.Count; i++)
                {
                    // The distance each car still has to cover forward to reach the boarding
                    // point; the smallest gap wins, and gap / speed gives the wait shown, so 30
                    // units at speed 3 reads 10 s.
                    float gap = Mathf.Repeat(boardS - CarS(i), length);
                    if (gap < best)
                    {
                        best = gap;
                        waitCar = i;
                    }
                }
                ScreenMessages.PostScreenMessage(string.Format("Waiting for the next gondola ({0:F0} s)...", best / def.speed), 4f, ScreenMessageStyle.UPPER_CENTER);
            }

            // Boarding happens once the chosen car is within 2 units past the boarding point.
            if (waitCar >= 0 && Mathf.Repeat(CarS(waitCar) - boardS, length) < 2f)
            {
                rideCar = waitCar;
                waitCar = -1;
                // Cleared so the first ride step does not derive velocity from a stale seat
                // position.
                haveLast = false;
                ScreenMessages.PostScreenMessage("All aboard the Skyfari!", 3f, ScreenMessageStyle.UPPER_CENTER);
            }
        }

        private void FixedUpdate()
        {
            if (rideCar < 0) return;
            Vessel eva = FlightGlobals.ActiveVessel;
            if (eva == null || !eva.isEVA || eva.rootPart == null)
            {
                EndRide(false);
                return;
            }

            PlaceCars();
            // Both distances are measured forward from boardS with wrapping, so the trip from
            // station 1 across the loop seam still gives positive values.
            float travelled = Mathf.Repeat(CarS(rideCar) - boardS, length);
            float trip = Mathf.Repeat(alightS - boardS, length);
            // The ride ends half a unit before the trip distance.
            if (travelled >= trip - 0.5f)
            {
                EndRide(true);
                return;
            }

            // The seat is 0.4 along the car's up axis from its origin, near floor level.
            Vector3 seat = cars[rideCar].position + cars[rideCar].up * 0.4f;
            Vector3 vel = haveLast ? (seat - lastSeat) / Mathf.Max(0.001f, TimeWarp.fixedDeltaTime) : Vector3.zero;
            lastSeat = seat;
            haveLast = true;

            // Each body is made kinematic and recorded only once, so repeated steps do not
            // duplicate entries in frozen.
            foreach (Part part in eva.parts)
            {
                if (part.rb != null && !part.rb.isKinematic)
                {
                    part.rb.isKinematic = true;
                    if (!frozen.Contains(part.rb)) frozen.Add(part.rb);
                }
            }
            eva.SetPosition((Vector3d)seat);
            eva.SetRotation(Quaternion.LookRotation(cars[rideCar].forward, (Vector3)eva.upAxis));
            foreach (Part part in eva.parts)
            {
                if (part.rb != null && !part.rb.isKinematic)
                {
                    part.rb.velocity = vel;
                    part.rb.angularVelocity = Vector3.zero;
                }
            }
            // Cleared on every step while the kerbal is carried.
            eva.Landed = false;
            eva.Splashed = false;
        }

        private void Thaw()
        {
            // Restores only the bodies this ride froze, skipping destroyed ones, and zeroes their
            // motion so the kerbal inherits no speed.
            foreach (Rigidbody rb in frozen)
            {
                if (rb != null)
                {
                    rb.isKinematic = false;
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
            }
            frozen.Clear();
        }

        private void EndRide(bool arrived)
        {
            Thaw();
            Vessel eva = FlightGlobals.ActiveVessel;
            // Only a completed ride, with the kerbal still on EVA, moves it to the far station,
            // 0.4 above the drop-off point along its up axis; otherwise it is released where it
            // is.
            if (arrived && eva != null && eva.isEVA)
            {
                eva.SetPosition((Vector3d)(StationWorld(alightStation) + (Vector3)eva.upAxis * 0.4f));
                foreach (Part part in eva.parts)
                {
                    if (part.rb != null)
                    {
                        part.rb.velocity = Vector3.zero;
                        part.rb.angularVelocity = Vector3.zero;
                    }
                }
                ScreenMessages.PostScreenMessage("Skyfari: please mind the gap as you step off.", 3f, ScreenMessageStyle.UPPER_CENTER);
            }
            rideCar = -1;
            waitCar = -1;
        }
    }
}
