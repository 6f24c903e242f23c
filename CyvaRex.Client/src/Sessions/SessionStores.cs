using CyvaRex.Core.Protocol;
using CyvaRex.Core.Sessions;

namespace CyvaRex.Client.Sessions;

// A session invitation received over the wire, with its current lifecycle state.
public sealed record IncomingRequest(
    IncomingSessionMessage Message,
    SessionStateMachine State);

// Result of submitting a session request.
public sealed record OutgoingResult(
    bool Authorized,
    string Message,
    ViewerSession? Session = null);
