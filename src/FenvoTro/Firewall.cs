/*
 * Manages Windows Firewall block rules for single executables through the HNetCfg COM objects.
 * Each rule created here blocks traffic, covers all profiles and any protocol, and is named with a
 * fixed prefix followed by the executable path. Rules are later matched by application path or by
 * that name prefix, together with the same profile and protocol pair. Adding first removes
 * existing matching rules for the path, then creates inbound rules, outbound rules or both,
 * depending on a status code. Cleanup deletes prefixed rules whose executable no longer exists,
 * clearing deletes all of them, and every method logs errors and returns false instead of
 * throwing.
 */
using System;
using System.Linq;
using Microsoft.VisualBasic;
using NetFwTypeLib;

namespace FenvoTro
{
    public class Firewall
    {
        /// <summary>
        /// Values are the IP protocol numbers the firewall API expects; 256 is its code for any
        /// protocol.
        /// </summary>
        public enum ProtocolType
        {
            Tcp = 6,
            Udp = 17,
            Any = 256,
        }

        /// <summary>
        /// FirewallStatus selects the direction: 1 adds an inbound block, 2 an outbound block and 3
        /// both. Any other value adds nothing, yet the method still returns true after old matching
        /// rules were removed. False comes back only when an exception reaches the outer catch.
        /// </summary>
        public static bool CheckAddFirewallRule(string processPath, int FirewallStatus)
        {
            try
            {
                // A path containing ":\program files" anywhere, in any case, is left untouched and
                // reported as success, so executables under that folder get no block rule here.
                if (processPath.IndexOf(@":\program files", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return (true);
                }

                // Removing old matching rules first makes the new rules replace earlier ones
                // rather than stack on them; switching a path from status 3 to 1 leaves only the
                // inbound rule.
                CheckRemoveFirewallRule(processPath);

                bool RuleFoundBlock = false;

                // Interaction.CreateObject instantiates the COM class by ProgID; the policy object
                // exposes the current rule collection.
                INetFwPolicy2 firewallPolicy = (INetFwPolicy2)Interaction.CreateObject("HNetCfg.FwPolicy2");
                // The name embeds the full path, so CleanupFirewallRules can later recover the
                // path by stripping this prefix.
                string ruleName = @"BrasaVik Automatic Blocking Rule " + processPath;
                NET_FW_PROFILE_TYPE2_ profile = NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL;
                ProtocolType protocol = ProtocolType.Any;

                //Check if the process already has a matching rule in the firewall and finish
                foreach (INetFwRule rule in firewallPolicy.Rules)
                {
                    // Each rule is read inside its own try, so a rule whose properties fail to
                    // read is logged and skipped instead of ending the scan.
                    try
                    {
                        // Rules not bound to an application are ignored.
                        if (!string.IsNullOrEmpty(rule.ApplicationName))
                        {
                            // Paths compare case-insensitively, so "C:\App.exe" matches
                            // "c:\app.exe".
                            if (string.Compare(processPath, rule.ApplicationName, StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                // Only a rule with exactly the all-profiles mask and the
                                // any-protocol value counts. A TCP-only or single-profile rule for
                                // the same program does not prevent new rules from being added.
                                if ((rule.Profiles == (int)profile) && (rule.Protocol == (int)protocol))
                                {
                                    RuleFoundBlock = true;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        DeveloperLog.LogError(@"CheckAddFirewallRule: " + ex.Message + @", " + ex.StackTrace);
                    }
                }

                // With status 3 both this block and the next run, creating two rules that share
                // one name and differ only in direction.
                if ((FirewallStatus == 1) || (FirewallStatus == 3))
                {
                    INetFwRule inboundFirewallRule = (INetFwRule)Interaction.CreateObject("HNetCfg.FWRule");
                    inboundFirewallRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
                    inboundFirewallRule.Action = NET_FW_ACTION_.NET_FW_ACTION_BLOCK;
                    inboundFirewallRule.Name = ruleName;
                    inboundFirewallRule.ApplicationName = processPath;
                    inboundFirewallRule.Profiles = (int)profile;
                    inboundFirewallRule.Protocol = (int)protocol;
                    inboundFirewallRule.Enabled = true;
                    // "All" applies the rule to every interface type.
                    inboundFirewallRule.InterfaceTypes = "All";

                    // Any existing rule matching path, profiles and protocol suppresses both
                    // additions, whatever direction that rule has.
                    if (RuleFoundBlock == false)
                    {
                        firewallPolicy.Rules.Add(inboundFirewallRule);
                    }
                }

                if ((FirewallStatus == 2) || (FirewallStatus == 3))
                {
                    INetFwRule outboundFirewallRule = (INetFwRule)Interaction.CreateObject("HNetCfg.FWRule");
                    outboundFirewallRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT;
                    outboundFirewallRule.Action = NET_FW_ACTION_.NET_FW_ACTION_BLOCK;
                    outboundFirewallRule.Name = ruleName;
                    outboundFirewallRule.ApplicationName = processPath;
                    outboundFirewallRule.Profiles = (int)profile;
                    outboundFirewallRule.Protocol = (int)protocol;
                    outboundFirewallRule.Enabled = true;
                    outboundFirewallRule.InterfaceTypes = "All";
                    
                    if (RuleFoundBlock == false)
                    {
                        firewallPolicy.Rules.Add(outboundFirewallRule);
                    }
                }

                return (true);

            }
            catch (Exception ex)
            {
                DeveloperLog.LogError(@"AddFirewallRule: " + ex.Message + @", " + ex.StackTrace);
            }
            return (false);
        }

        /// <summary>
        /// Deletes every rule bound to processPath (compared case-insensitively) that has all
        /// profiles and any protocol, whatever its direction or name. Rules with that shape created
        /// elsewhere are therefore removed too. Returns true even when nothing matched.
        /// </summary>
        public static bool CheckRemoveFirewallRule(string processPath)
        {
            try
            {
                INetFwPolicy2 firewallPolicy = (INetFwPolicy2)Interaction.CreateObject("HNetCfg.FwPolicy2");
                NET_FW_PROFILE_TYPE2_ profile = NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL;
                ProtocolType protocol = ProtocolType.Any;

                foreach (INetFwRule rule in firewallPolicy.Rules)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(rule.ApplicationName))
                        {
                            if (string.Compare(processPath, rule.ApplicationName, StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                if ((rule.Profiles == (int)profile) && (rule.Protocol == (int)protocol))
                                {
                                    firewallPolicy.Rules.Remove(rule.Name);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        DeveloperLog.LogError(@"CheckRemoveFirewallRule: " + ex.Message + @", " + ex.StackTrace);
                    }
                }

                return (true);

            }
            catch (Exception ex)
            {
                DeveloperLog.LogError(@"CheckRemoveFirewallRule: " + ex.Message + @", " + ex.StackTrace);
            }
            return (false);
        }

        /// <summary>
        /// Recovers each prefixed rule's executable path from its name and deletes the rule once
        /// that file is gone. A rule named with the prefix plus " d:\tmp\old.exe" is removed when
        /// d:\tmp\old.exe no longer exists.
        /// </summary>
        public static bool CleanupFirewallRules()
        {
            try
            {
                INetFwPolicy2 firewallPolicy = (INetFwPolicy2)Interaction.CreateObject("HNetCfg.FwPolicy2");
                string ruleName = @"BrasaVik Automatic Blocking Rule";
                NET_FW_PROFILE_TYPE2_ profile = NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL;
                ProtocolType protocol = ProtocolType.Any;

                foreach (INetFwRule rule in firewallPolicy.Rules)
                {
                    try
                    {
                        // Both sides are lowercased, so the prefix matches in any case.
                        if (rule.Name.ToLower().StartsWith(ruleName.ToLower()))
                        {
                            if ((rule.Profiles == (int)profile) && (rule.Protocol == (int)protocol))
                            {
                                // Replace drops the prefix and TrimStart drops the space that
                                // separated it from the path, leaving the path that File.Exists
                                // tests.
                                if (!System.IO.File.Exists(rule.Name.Replace(ruleName, null).TrimStart()))
                                {
                                    firewallPolicy.Rules.Remove(rule.Name);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        DeveloperLog.LogError(@"CleanupFirewallRules: " + ex.Message + @", " + ex.StackTrace);
                    }
                }

                return (true);

            }
            catch (Exception ex)
            {
                DeveloperLog.LogError(@"CleanupFirewallRules: " + ex.Message + @", " + ex.StackTrace);
            }
            return (false);
        }

        /// <summary>
        /// Deletes every prefixed rule with all profiles and any protocol, whether or not its
        /// executable still exists. Rules that carry the prefix but have another profile or
        /// protocol stay.
        /// </summary>
        public static bool ClearFirewallRules()
        {
            try
            {
                INetFwPolicy2 firewallPolicy = (INetFwPolicy2)Interaction.CreateObject("HNetCfg.FwPolicy2");
                string ruleName = @"BrasaVik Automatic Blocking Rule";
                NET_FW_PROFILE_TYPE2_ profile = NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL;
                ProtocolType protocol = ProtocolType.Any;

                foreach (INetFwRule rule in firewallPolicy.Rules)
                {
                    try
                    {
                        if (rule.Name.ToLower().StartsWith(ruleName.ToLower()))
                        {
                            if ((rule.Profiles == (int)profile) && (rule.Protocol == (int)protocol))
                            {
                                firewallPolicy.Rules.Remove(rule.Name);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        DeveloperLog.LogError(@"ClearFirewallRules: " + ex.Message + @", " + ex.StackTrace);
                    }
                }

                return (true);

            }
            catch (Exception ex)
            {
                DeveloperLog.LogError(@"ClearFirewallRules: " + ex.Message + @", " + ex.StackTrace);
            }
            return (false);
        }
    }
}
