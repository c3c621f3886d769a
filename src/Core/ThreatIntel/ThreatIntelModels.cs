/*
 * Plain data classes describing threat-intelligence items: indicators, attack techniques, actor
 * profiles, campaigns, reputation scores, correlations and reports. Each class's parameterless
 * constructor replaces null strings and lists with empty values, and any convenience constructors
 * chain to it and then overwrite selected fields. Campaigns, correlations and reports hold lists
 * of IocEntry objects, and a report also holds MitreAttackTechnique and ThreatActorProfile
 * objects. IocEntry is the only class with value equality, keyed on Value and Type, so collections
 * that deduplicate or search for indicators use those two fields alone.
 */
using System;
using System.Collections.Generic;

namespace Quarivio.Core.ThreatIntel
{
    public class IocEntry
    {
        public string Value { get; set; }
        public IocType Type { get; set; }
        public string Source { get; set; }
        public string Description { get; set; }
        public string ThreatActor { get; set; }
        public string Campaign { get; set; }
        public ThreatSeverity Severity { get; set; }
        public DateTime AddedAt { get; set; }
        public DateTime LastSeen { get; set; }
        /// <summary>
        /// Defaults to 50 and no range is enforced; any int set here is kept as given.
        /// </summary>
        public int Confidence { get; set; }
        public List<string> Tags { get; set; }
        public bool IsActive { get; set; }

        public IocEntry()
        {
            Tags = new List<string>();
            // AddedAt and LastSeen each read the clock separately, so they can differ by a tick.
            AddedAt = DateTime.UtcNow;
            LastSeen = DateTime.UtcNow;
            IsActive = true;
            Confidence = 50;
            Source = string.Empty;
            Description = string.Empty;
            ThreatActor = string.Empty;
            Campaign = string.Empty;
            Value = string.Empty;
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the arguments overwrite its defaults;
        /// a null argument leaves that property null.
        /// </summary>
        public IocEntry(string value, IocType type, ThreatSeverity severity, string source, string description)
            : this()
        {
            Value = value;
            Type = type;
            Severity = severity;
            Source = source;
            Description = description;
        }

        /// <summary>
        /// Runs both other constructors in turn (defaults, then the five core fields) before
        /// setting actor, campaign and confidence.
        /// </summary>
        public IocEntry(string value, IocType type, ThreatSeverity severity, string source,
                        string description, string actor, string campaign, int confidence)
            : this(value, type, severity, source, description)
        {
            ThreatActor = actor;
            Campaign = campaign;
            Confidence = confidence;
        }

        /// <summary>
        /// Two entries are equal when their Value strings match exactly (ordinal, case-sensitive)
        /// and their Type matches, whatever their severity, source or timestamps. Subclass
        /// instances also pass the type test.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is IocEntry other)
            {
                return Value == other.Value && Type == other.Type;
            }
            return false;
        }

        /// <summary>
        /// Hashes only Value and Type, matching Equals, so equal entries collide in hash-based
        /// sets; a null Value hashes as 0 instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            return (Value?.GetHashCode() ?? 0) ^ Type.GetHashCode();
        }

        public override string ToString()
        {
            return $"[{Type}] {Value} ({Severity}) - {Description}";
        }
    }

    public class MitreAttackTechnique
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Tactic { get; set; }
        public string Description { get; set; }
        public string Detection { get; set; }
        public string Mitigation { get; set; }
        public List<string> DataSources { get; set; }
        public ThreatSeverity Severity { get; set; }
        public List<string> Platforms { get; set; }
        public List<string> Procedures { get; set; }

        public MitreAttackTechnique()
        {
            Id = string.Empty;
            Name = string.Empty;
            Tactic = string.Empty;
            Description = string.Empty;
            Detection = string.Empty;
            Mitigation = string.Empty;
            DataSources = new List<string>();
            Platforms = new List<string>();
            Procedures = new List<string>();
        }

        /// <summary>
        /// Fields the arguments don't cover, such as Mitigation and the three lists, keep the empty
        /// defaults.
        /// </summary>
        public MitreAttackTechnique(string id, string name, string tactic,
                                    string description, string detection,
                                    ThreatSeverity severity)
            : this()
        {
            Id = id;
            Name = name;
            Tactic = tactic;
            Description = description;
            Detection = detection;
            Severity = severity;
        }

        public override string ToString()
        {
            return $"{Id}: {Name} ({Tactic})";
        }
    }

    public class ThreatActorProfile
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Origin { get; set; }
        public string Motivation { get; set; }
        public List<string> Aliases { get; set; }
        public List<string> TargetSectors { get; set; }
        public List<string> TargetCountries { get; set; }
        public List<string> TTPs { get; set; }
        public List<string> Tools { get; set; }
        public List<string> AssociatedMalware { get; set; }
        /// <summary>
        /// Never set by the constructor, so it holds the enum's zero value until assigned.
        /// </summary>
        public ThreatSeverity Severity { get; set; }
        /// <summary>
        /// FirstSeen and LastSeen are not initialised and stay DateTime.MinValue until assigned.
        /// </summary>
        public DateTime FirstSeen { get; set; }
        public DateTime LastSeen { get; set; }
        public bool IsActive { get; set; }

        public ThreatActorProfile()
        {
            Name = string.Empty;
            Description = string.Empty;
            Origin = string.Empty;
            Motivation = string.Empty;
            Aliases = new List<string>();
            TargetSectors = new List<string>();
            TargetCountries = new List<string>();
            TTPs = new List<string>();
            Tools = new List<string>();
            AssociatedMalware = new List<string>();
            IsActive = true;
        }

        public override string ToString()
        {
            return $"{Name} ({Origin}) - {Severity}";
        }
    }

    public class CampaignInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string ThreatActor { get; set; }
        public List<IocEntry> Indicators { get; set; }
        public List<string> Techniques { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool IsOngoing { get; set; }
        public List<string> TargetSectors { get; set; }

        public CampaignInfo()
        {
            Name = string.Empty;
            Description = string.Empty;
            ThreatActor = string.Empty;
            Indicators = new List<IocEntry>();
            Techniques = new List<string>();
            TargetSectors = new List<string>();
            // StartDate defaults to construction time, and EndDate to DateTime.MaxValue, which
            // together with IsOngoing = true describes an open-ended campaign. Nothing keeps
            // IsOngoing and EndDate in step when either is later changed.
            StartDate = DateTime.UtcNow;
            EndDate = DateTime.MaxValue;
            IsOngoing = true;
        }

        /// <summary>
        /// Reads Indicators.Count, so Indicators must not be set to null before this is called.
        /// </summary>
        public override string ToString()
        {
            return $"Campaign: {Name} by {ThreatActor} ({Indicators.Count} indicators)";
        }
    }

    public class ReputationScore
    {
        public string Entity { get; set; }
        public IocType Type { get; set; }
        public int Score { get; set; }
        public string Verdict { get; set; }
        public DateTime LastChecked { get; set; }
        public List<string> Sources { get; set; }
        public int DetectionCount { get; set; }

        /// <summary>
        /// Type and DetectionCount are left at their zero defaults; only Score, Verdict, Sources,
        /// Entity and LastChecked are given starting values.
        /// </summary>
        public ReputationScore()
        {
            Entity = string.Empty;
            Verdict = "Unknown";
            Sources = new List<string>();
            LastChecked = DateTime.UtcNow;
            // Starts at 50 with Verdict "Unknown"; neither value is updated by anything in this
            // class when the other changes.
            Score = 50;
        }

        public override string ToString()
        {
            return $"{Entity}: {Score} ({Verdict})";
        }
    }

    public class IocCorrelation
    {
        public List<IocEntry> RelatedIocs { get; set; }
        public string ThreatActor { get; set; }
        public string Campaign { get; set; }
        public double CorrelationScore { get; set; }
        public List<string> SharedAttributes { get; set; }

        public IocCorrelation()
        {
            RelatedIocs = new List<IocEntry>();
            ThreatActor = string.Empty;
            Campaign = string.Empty;
            SharedAttributes = new List<string>();
        }

        /// <summary>
        /// Formats the score to two decimals, for example 0.8567 prints as "score=0.86".
        /// RelatedIocs must be non-null here.
        /// </summary>
        public override string ToString()
        {
            return $"Correlation: {RelatedIocs.Count} IOCs, score={CorrelationScore:F2}";
        }
    }

    public class ThreatReport
    {
        public string Title { get; set; }
        public string Summary { get; set; }
        public DateTime GeneratedAt { get; set; }
        public List<IocEntry> Indicators { get; set; }
        public List<MitreAttackTechnique> Techniques { get; set; }
        /// <summary>
        /// Actor is not initialised and stays null until assigned.
        /// </summary>
        public ThreatActorProfile Actor { get; set; }
        public ThreatSeverity OverallSeverity { get; set; }

        /// <summary>
        /// OverallSeverity starts at the enum's zero value.
        /// </summary>
        public ThreatReport()
        {
            Title = string.Empty;
            Summary = string.Empty;
            GeneratedAt = DateTime.UtcNow;
            Indicators = new List<IocEntry>();
            Techniques = new List<MitreAttackTechnique>();
        }

        /// <summary>
        /// The GeneratedAt date is formatted with the current culture's default DateTime format.
        /// </summary>
        public override string ToString()
        {
            return $"Report: {Title} ({OverallSeverity}) - {GeneratedAt}";
        }
    }
}
