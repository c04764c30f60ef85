// Stand-in (game mod Scatterer): Scatterer replaces the home body's ocean with its own; it marks that ocean with a
// FakeOceanPQS component on a child of the ocean PQS, put there in every scene while Scatterer is installed.
using UnityEngine;

namespace Scatterer
{
    /// Scatterer's marker on an ocean PQS that it draws itself.
    public class FakeOceanPQS : MonoBehaviour
    {
        public PQS ocean;
        public CelestialBody body;
    }

    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public class ScattererOcean : MonoBehaviour
    {
        bool done;

        void Start() { Attach(); }

        void Update() { if (!done) Attach(); }

        void Attach()
        {
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (home == null || home.pqsController == null || home.pqsController.ChildSpheres == null) return;
            foreach (PQS ocean in home.pqsController.ChildSpheres)
            {
                if (ocean == null || !ocean.isOcean) continue;
                if (ocean.GetComponentInChildren<FakeOceanPQS>(true) == null)
                {
                    var go = new GameObject("Scatterer FakeOcean");
                    go.transform.SetParent(ocean.transform, false);
                    FakeOceanPQS f = go.AddComponent<FakeOceanPQS>();
                    f.ocean = ocean; f.body = home;
                    Debug.Log("[Scatterer] ocean of " + home.name + " replaced (FakeOceanPQS under " + ocean.name + ")");
                }
            }
            done = true;
        }
    }
}
