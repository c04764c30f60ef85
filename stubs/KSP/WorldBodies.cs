// Stand-in (game): celestial bodies and their terrain.
using UnityEngine;

public class CelestialBody : UnityEngine.MonoBehaviour { }
public class PQS : UnityEngine.MonoBehaviour { }
public class PQSMod : UnityEngine.MonoBehaviour { }
public class PQ : UnityEngine.MonoBehaviour { }

public class PQSSurfaceObject : MonoBehaviour
{
    public virtual string SurfaceObjectName => "";
    public virtual string DisplaySurfaceObjectName => "";
    public virtual Vector3d PlanetRelativePosition => new Vector3d();
}

