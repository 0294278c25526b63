/*
 * Names three relic choices, each pinned to an integer.
 */
namespace DotaHero.DrowRanger {
public enum DrowRelic {
    Pike = 0,
    Butterfly = 1,
    Daedalus = 2,
}
}
