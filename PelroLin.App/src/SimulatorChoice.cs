/*
 * Names a simulator choice; Auto, being zero, is the default.
 */
namespace PelroLin.App;

public enum SimulatorChoice
{
    Auto,
    XPlane,
    Msfs,
}
