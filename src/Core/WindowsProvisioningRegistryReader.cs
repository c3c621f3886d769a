/*
 * Reads keys under HKEY_LOCAL_MACHINE in a caller-chosen registry view, opening them read-only.
 * ProbeAnyValue only reports whether a key holds any of the named values. TryReadKey captures the
 * key's value and subkey names, the requested values with their kinds, and the key's owner and
 * access rules, read once before and once after the values. Any exception inside either method's
 * try block is caught and becomes an Error result or a false return. CaptureAcl is the shared ACL
 * reader used by TryReadKey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace Quarivio.Core
{
    internal sealed class WindowsProvisioningRegistryReader : IProvisioningRegistryReader
    {
        public bool Is64BitOperatingSystem => Environment.Is64BitOperatingSystem;

        /// <summary>
        /// Names match case-insensitively, so a request for "Foo" finds a stored "FOO" and returns
        /// Present. An empty valueNames sequence returns Missing. An absent key also returns
        /// Missing, so the result does not tell an absent key apart from absent values.
        /// </summary>
        public ProvisioningProbeResult ProbeAnyValue(RegistryView view, string subKeyPath, IEnumerable<string> valueNames)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = baseKey.OpenSubKey(subKeyPath, writable: false))
                {
                    if (key == null)
                    {
                        return ProvisioningProbeResult.Missing;
                    }

                    string[] existingValues = key.GetValueNames();
                    foreach (string valueName in valueNames)
                    {
                        for (int i = 0; i < existingValues.Length; i++)
                        {
                            if (string.Equals(existingValues[i], valueName, StringComparison.OrdinalIgnoreCase))
                            {
                                return ProvisioningProbeResult.Present;
                            }
                        }
                    }

                    return ProvisioningProbeResult.Missing;
                }
            }
            catch
            {
                return ProvisioningProbeResult.Error;
            }
        }

        /// <summary>
        /// Returns false with a null snapshot when the key does not exist or when any step throws,
        /// including CaptureAcl rejecting an access rule.
        /// </summary>
        public bool TryReadKey(
            RegistryView view,
            string subKeyPath,
            IEnumerable<string> valueNames,
            out ProvisioningKeySnapshot snapshot)
        {
            snapshot = null;
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = baseKey.OpenSubKey(subKeyPath, writable: false))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    ProvisioningKeySnapshot captured = new ProvisioningKeySnapshot
                    {
                        BeforeAcl = CaptureAcl(key)
                    };

                    string[] existingValues = key.GetValueNames();
                    captured.ValueNames.AddRange(existingValues);
                    captured.SubKeyNames.AddRange(key.GetSubKeyNames());

                    foreach (string valueName in valueNames)
                    {
                        string actualName = null;
                        for (int i = 0; i < existingValues.Length; i++)
                        {
                            // This comparison is ordinal and case-sensitive, unlike ProbeAnyValue.
                            // A request for "foo" against a stored "Foo" is left out of Values,
                            // although the probe would report Present.
                            if (string.Equals(existingValues[i], valueName, StringComparison.Ordinal))
                            {
                                actualName = existingValues[i];
                                break;
                            }
                        }

                        if (actualName != null)
                        {
                            // Entries are keyed by the requested name. DoNotExpandEnvironmentNames
                            // stores expandable strings with their %VAR% references unexpanded.
                            captured.Values.Add(valueName, new ProvisioningRegistryValue
                            {
                                Kind = key.GetValueKind(actualName),
                                Value = key.GetValue(actualName, null, RegistryValueOptions.DoNotExpandEnvironmentNames)
                            });
                        }
                    }

                    // Reading the ACL again after the values leaves the snapshot with the key's
                    // ACL from both ends of the read.
                    captured.AfterAcl = CaptureAcl(key);
                    snapshot = captured;
                    return true;
                }
            }
            catch
            {
                snapshot = null;
                return false;
            }
        }

        private static ProvisioningAclSnapshot CaptureAcl(RegistryKey key)
        {
            // Only the owner and the discretionary access list are requested; the group and audit
            // sections are not read.
            RegistrySecurity security = key.GetAccessControl(AccessControlSections.Owner | AccessControlSections.Access);
            SecurityIdentifier owner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            ProvisioningAclSnapshot acl = new ProvisioningAclSnapshot
            {
                OwnerSid = owner?.Value ?? string.Empty,
                AreAccessRulesProtected = security.AreAccessRulesProtected
            };

            // The two true arguments include both explicit and inherited rules, and each identity
            // is returned as a SID.
            AuthorizationRuleCollection rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));
            foreach (object ruleObject in rules)
            {
                RegistryAccessRule rule = ruleObject as RegistryAccessRule;
                SecurityIdentifier identity = rule?.IdentityReference as SecurityIdentifier;
                // Rather than silently dropping a rule it cannot express, the method throws.
                // Inside TryReadKey, that exception makes the whole read return false.
                if (rule == null || identity == null)
                {
                    throw new InvalidDataException("Registry ACL contains an unsupported access rule.");
                }

                acl.AccessRules.Add(new ProvisioningAccessRuleSnapshot
                {
                    Sid = identity.Value,
                    Rights = rule.RegistryRights,
                    AccessType = rule.AccessControlType,
                    IsInherited = rule.IsInherited,
                    InheritanceFlags = rule.InheritanceFlags,
                    PropagationFlags = rule.PropagationFlags
                });
            }

            return acl;
        }
    }
}
