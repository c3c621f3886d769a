/*
 * Names the two sides of a handshake and the steps it passes through.
 */
namespace Quarivio.Core.Crypto;

public enum HandshakeRole
{
    Initiator,
    Responder,
}

public enum HandshakeStep
{
    Initial,
    HelloSent,
    ChallengeReceived,
    ChallengeSent,
    ResponseSent,
    ResponseReceived,
    Completed,
    Failed,
}
