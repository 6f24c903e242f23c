/*
 * Exercises SessionPermissionRules and SessionPermissionSet. Validation reports one problem per
 * broken dependency or unknown bit, and removing a flag also removes every flag that depends on
 * it. A set refuses a grant beyond the request or one missing its dependencies, and raises Revoked
 * once per call with everything that call removed.
 */
using CyvaRex.Core.Permissions;

namespace CyvaRex.Tests.Core;

public class PermissionTests
{
    [Fact]
    public void Rules_report_each_broken_dependency_and_unknown_bits()
    {
        Assert.Empty(SessionPermissionRules.Validate(SessionPermissionRules.StandardSupport));
        // ControlInput without ViewScreen is one broken dependency.
        Assert.Single(SessionPermissionRules.Validate(SessionPermissions.ControlInput));
        // Bit 256 is outside the defined flags and RequestElevation lacks its dependency, giving
        // two separate entries.
        Assert.Equal(2, SessionPermissionRules.Validate(SessionPermissions.RequestElevation | (SessionPermissions)256).Count);
    }

    [Fact]
    public void Removing_a_permission_cascades_to_what_depends_on_it()
    {
        var all = SessionPermissions.ViewScreen | SessionPermissions.ControlInput
            | SessionPermissions.RequestElevation | SessionPermissions.FileTransfer;

        // Dropping ViewScreen also drops ControlInput and RequestElevation, leaving only
        // FileTransfer.
        Assert.Equal(SessionPermissions.FileTransfer,
            SessionPermissionRules.WithoutCascade(all, SessionPermissions.ViewScreen));
        Assert.Equal("Visualizar a tela, Transferir arquivos",
            (SessionPermissions.ViewScreen | SessionPermissions.FileTransfer).ToDisplay());
        // All spans eight individual flags.
        Assert.Equal(8, SessionPermissionRules.Enumerate(SessionPermissionRules.All).Count());
    }

    [Fact]
    public void Set_grants_only_what_was_requested_and_revokes_with_cascade()
    {
        // Granting more than was requested throws.
        Assert.Throws<ArgumentException>(() =>
            new SessionPermissionSet(SessionPermissions.ViewScreen, SessionPermissionRules.StandardSupport));
        // Granting ControlInput without ViewScreen throws even though it was requested.
        Assert.Throws<ArgumentException>(() =>
            new SessionPermissionSet(SessionPermissionRules.All, SessionPermissions.ControlInput));

        var set = new SessionPermissionSet(SessionPermissionRules.All,
            SessionPermissionRules.StandardSupport | SessionPermissions.FileTransfer);
        var revoked = new List<SessionPermissions>();
        set.Revoked += (_, p) => revoked.Add(p);

        Assert.True(set.IsGranted(SessionPermissions.ControlInput));
        Assert.False(set.IsGranted(SessionPermissions.None));
        // Revoke returns what it removed, cascade included, here all of StandardSupport; a second
        // call finds nothing and returns None.
        Assert.Equal(SessionPermissionRules.StandardSupport, set.Revoke(SessionPermissions.ViewScreen));
        Assert.Equal(SessionPermissions.None, set.Revoke(SessionPermissions.ViewScreen));
        set.RevokeAll();

        Assert.Equal(SessionPermissions.None, set.Granted);
        // There are only two events: the no-op revoke raises none, and RevokeAll reports just
        // FileTransfer, the only flag left.
        Assert.Equal([SessionPermissionRules.StandardSupport, SessionPermissions.FileTransfer], revoked);
    }
}
