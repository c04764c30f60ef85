// Stand-in (KSP): skeleton types of this area.
public struct Vector3d { }
