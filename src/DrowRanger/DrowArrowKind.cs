/*
 * Names the three arrow kinds with fixed integer values.
 */
namespace DotaHero.DrowRanger {
public enum DrowArrowKind {
    Primary = 0,
    Multishot = 1,
    Winter = 2,
}
}
