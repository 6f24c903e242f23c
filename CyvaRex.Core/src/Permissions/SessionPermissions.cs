/*
 * Per-session rights as bit flags; each member is a distinct bit, so rights combine with bitwise
 * OR.
 */
using System;

namespace CyvaRex.Core.Permissions;

[Flags]
public enum SessionPermissions
{
    None = 0,
    ViewScreen = 1 << 0,
    ControlInput = 1 << 1,
    FileTransfer = 1 << 2,
    Clipboard = 1 << 3,
    Restart = 1 << 4,
    AdministrativeActions = 1 << 5,
    LockComputer = 1 << 6,
    RequestElevation = 1 << 7,
}
