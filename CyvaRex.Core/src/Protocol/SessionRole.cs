/*
 * The two sides of a session: Host and Viewer.
 */
namespace CyvaRex.Core.Protocol;

public enum SessionRole
{
    Host,
    Viewer,
}
