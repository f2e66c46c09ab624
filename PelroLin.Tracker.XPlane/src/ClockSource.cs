/*
 * Names two time bases: the wall clock or the simulator's running time.
 */
namespace PelroLin.Tracker.XPlane;

public enum ClockSource
{
    Wall,
    SimRunningTime,
}
