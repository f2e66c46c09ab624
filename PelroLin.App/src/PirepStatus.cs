/*
 * Defines four PIREP states; Draft, being zero, is the default.
 */
namespace PelroLin.App;

public enum PirepStatus
{
    Draft,
    Pending,
    Accepted,
    Rejected,
}
