/*
 * Covers the session state machine's allowed paths and refusals, and the signaling protocol's JSON
 * form. SessionStateMachine is driven through the viewer, agent and declined paths, checking its
 * history, end reason and errors. Each SignalingMessage kind is serialized, read back and
 * serialized again through ProtocolJson to check its type tag and stability. Bad input is shown to
 * read as null.
 */
using System.Text;
using CyvaRex.Core.Protocol;
using CyvaRex.Core.Sessions;

namespace CyvaRex.Tests.Core;

public class SessionAndProtocolTests
{
    [Fact]
    public void State_machine_follows_the_viewer_path_and_keeps_the_first_end_reason()
    {
        var machine = new SessionStateMachine();
        // Going to Reconnecting and back to Connected is a legal loop on the viewer path.
        foreach (var state in new[] { SessionState.Requesting, SessionState.AwaitingAuthorization,
                     SessionState.Authenticating, SessionState.Establishing, SessionState.Connected, SessionState.Reconnecting,
                     SessionState.Connected })
            machine.TransitionTo(state);
        // The end reason is set on entering Closing; the different reason passed with Closed is
        // ignored because the first one sticks.
        machine.TransitionTo(SessionState.Closing, SessionEndReason.NetworkLost);
        machine.TransitionTo(SessionState.Closed, SessionEndReason.Error);

        Assert.True(machine.IsTerminal);
        Assert.Equal(SessionEndReason.NetworkLost, machine.EndReason);
        // Nine entries for nine transitions, so the starting state isn't recorded.
        Assert.Equal(9, machine.History.Count);
    }

    [Fact]
    public void Agent_and_declined_requests_have_their_transitions()
    {
        var agent = new SessionStateMachine();
        // The agent path begins directly at Authenticating from the initial state; TransitionTo
        // would throw if this weren't allowed.
        agent.TransitionTo(SessionState.Authenticating);
        agent.TransitionTo(SessionState.Establishing);

        var declined = new SessionStateMachine();
        declined.TransitionTo(SessionState.Requesting);
        declined.TransitionTo(SessionState.AwaitingAuthorization);
        // A declined request goes from AwaitingAuthorization straight to Closed without passing
        // through Closing.
        Assert.True(declined.TryTransitionTo(SessionState.Closed, SessionEndReason.Refused));
        Assert.Equal(SessionEndReason.Refused, declined.EndReason);
    }

    [Fact]
    public void Refused_transition_throws_with_both_states()
    {
        var machine = new SessionStateMachine();
        machine.TransitionTo(SessionState.Requesting);

        // A transition to the current state is refused: TryTransitionTo returns false where
        // TransitionTo throws.
        Assert.False(machine.TryTransitionTo(SessionState.Requesting));
        var error = Assert.Throws<InvalidSessionTransitionException>(() => machine.TransitionTo(SessionState.Connected));
        // The exception carries both the current state and the rejected target.
        Assert.Equal((SessionState.Requesting, SessionState.Connected), (error.From, error.To));
    }

    /// <summary>
    /// One instance of each message kind, paired with the type tag it must carry on the wire.
    /// </summary>
    public static TheoryData<SignalingMessage, string> Messages => new()
    {
        { new HelloMessage(ProtocolInfo.Version, "1234567897", "c3BraQ==", "1.0", "PC"), "hello" },
        { new ChallengeMessage("n"), "challenge" },
        { new AuthMessage("sig"), "auth" },
        { new WelcomeMessage("1234567897", DateTimeOffset.UnixEpoch), "welcome" },
        { new ErrorMessage(SignalingErrors.IdConflict, "x"), "error" },
        { new RequestSessionMessage("r", "1234567897", 3, "ABCD1234", true), "request-session" },
        { new SessionPendingMessage("r", "s", DateTimeOffset.UnixEpoch), "session-pending" },
        { new SessionFailedMessage("r", "invalid-code"), "session-failed" },
        { new IncomingSessionMessage("s", "1", "PC", "FP", 1, DateTimeOffset.UnixEpoch), "incoming-session" },
        { new RespondSessionMessage("s", true, 1), "respond-session" },
        { new SessionAuthorizedMessage("s", SessionRole.Host, "1", "k", 3, "ws://r", "t", "PC", "Ana", "a@x", true), "session-authorized" },
        { new CancelSessionMessage("s"), "cancel-session" },
        { new EndSessionMessage("s", SessionEndReason.LocalUserEnded), "end-session" },
        { new SessionEndedMessage("s", SessionEndReason.Refused), "session-ended" },
        { new RejoinSessionMessage("s"), "rejoin-session" },
        { new PublishAccessCodeMessage("aGFzaA==", DateTimeOffset.UnixEpoch), "publish-access-code" },
        { new RevokeAccessCodeMessage(), "revoke-access-code" },
        { new LoginMessage("a@x", "p"), "login" },
        { new ResumeLoginMessage("t"), "resume-login" },
        { new LogoutMessage(), "logout" },
        { new LoginResultMessage(true, "t", DateTimeOffset.UnixEpoch, "a@x", "Ana", null, "external"), "login-result" },
        { new SignedOutMessage("logout"), "signed-out" },
        { new PublishUnattendedMessage(true), "publish-unattended" },
        { new RequestSessionHistoryMessage(), "request-session-history" },
        { new SessionHistoryMessage([new SessionHistoryItem("1", "PC", DateTimeOffset.UnixEpoch, null, null, null, 10, false)]), "session-history" },
        { new SignupMessage("a@x", "Ana", "p"), "signup" },
        { new SignupResultMessage(false, "weak-password"), "signup-result" },
        { new ConfirmSignupMessage("a@x", "123456"), "confirm-signup" },
    };

    [Theory]
    [MemberData(nameof(Messages))]
    public void Each_message_round_trips_with_its_type_first(SignalingMessage message, string type)
    {
        var json = ProtocolJson.Serialize(message);

        // The type discriminator must be the first property, not merely present.
        Assert.StartsWith($"{{\"type\":\"{type}\"", json);
        var back = ProtocolJson.TryDeserialize(Encoding.UTF8.GetBytes(json));
        // Comparing the re-serialized JSON checks that every field survived without relying on
        // object equality, which for records holding lists would compare references.
        Assert.Equal(json, ProtocolJson.Serialize(back!));
        Assert.Equal(message.GetType(), back!.GetType());
    }

    /// <summary>
    /// An unknown type, an enum value with no matching name and non-JSON text all read as null
    /// instead of throwing.
    /// </summary>
    [Theory]
    [InlineData("{\"type\":\"no-such\"}")]
    [InlineData("{\"type\":\"end-session\",\"sessionId\":\"s\",\"reason\":\"Bogus\"}")]
    [InlineData("not json")]
    public void Unknown_or_malformed_input_reads_as_null(string json) =>
        Assert.Null(ProtocolJson.TryDeserialize(Encoding.UTF8.GetBytes(json)));

    [Fact]
    public void Fields_are_camel_case_and_enums_travel_by_name()
    {
        var json = ProtocolJson.Serialize(new EndSessionMessage("s1", SessionEndReason.LocalUserEnded));
        // Property names are camelCase, the type tag comes first, and the enum is written as its
        // member name rather than its number.
        Assert.Equal("{\"type\":\"end-session\",\"sessionId\":\"s1\",\"reason\":\"LocalUserEnded\"}", json);
    }
}
