/*
 * Enumerations and interfaces for protective features: decoy kinds and an advertiser that
 * publishes and retracts decoys, graph anomaly verdicts, execution signals, a hardening switch
 * with a duration in seconds, peer incident broadcast, and provenance and LLM verdicts.
 */
namespace Quarivio.Core.Protection;

public enum DecoyKind
{
    SmbShare,
    HttpEndpoint,
    LdapEntry,
}

public enum GraphAnomalyVerdict
{
    Normal,
    UnknownExternalEdge,
    LateralMovementSuspected,
}

public interface IDecoyAdvertiser
{
    void AdvertiseDecoy(Decoy decoy);

    void RetractDecoy(Decoy decoy);
}

public interface IExecutionSignal
{
    bool IsSignedByTrustedPublisher(string filePath);

    double ScoreLocalModel(byte[] first4KB);
}

public interface IHardener
{
    void EnterHardenedMode(string[] attackerVector, int durationSeconds);

    void ExitHardenedMode(string origin);
}

public interface IPeerMesh
{
    void BroadcastIncident(PropagationSignal signal);
}

public interface IncidentContext
{
    string DeviceId { get; }

    string[] BuildAttackerVector();
}

public enum LlmContext
{
    EmailBody,
    PowerShellScript,
    ClipboardText,
    WebFormText,
    ChatMessage,
}

/// <summary>
/// NotScored is 0, so a default LlmVerdict reads as not scored rather than as any verdict.
/// </summary>
public enum LlmVerdict
{
    NotScored,
    LikelyHuman,
    Ambiguous,
    LikelyLlm,
}

public enum ProvenanceAlertKind
{
    SupplyChainSubstitution,
    FilelessDrop,
}
