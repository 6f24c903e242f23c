/*
 * Names the kinds of event an audit entry can record, spanning application, identity, access code,
 * settings, session, permission and transfer activity.
 */
namespace CyvaRex.Core.Audit;

public enum AuditEventType
{
    ApplicationStarted,
    ApplicationStopped,
    DeviceIdentityCreated,
    DeviceIdentityRegenerated,
    AccessCodeIssued,
    AccessCodeRevoked,
    SettingsChanged,
    ConnectionAttempted,
    SessionRequested,
    SessionAuthorized,
    SessionRefused,
    SessionStarted,
    SessionEnded,
    PermissionRevoked,
    UnattendedAccessChanged,
    DiagnosticsExported,
    LocalCaptureTestStarted,
    LocalCaptureTestStopped,
    FileTransferred,
}
