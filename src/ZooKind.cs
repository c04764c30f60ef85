/*
 * Names the ten enclosure kinds, with Paddock (value 0) as the default.
 */
namespace Daltarex
{
    /// <summary>Enclosure types.</summary>
    public enum ZooKind
    {
        Paddock,
        Cage,
        Aviary,
        Tank,
        SeaPen,
        Vivarium,
        Megafauna,
        Dome,
        HighSecurity,
        Nocturnal,
    }
}
