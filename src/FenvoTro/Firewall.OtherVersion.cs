/*
 * Adds and removes Windows Firewall block rules for single executables through the
 * HNetCfg.FwPolicy2 COM object. Every method matches rules on the same fixed criteria, the
 * all-profiles mask and the Any protocol, plus either the application path or a name prefix.
 * CheckAddFirewallRule calls CheckRemoveFirewallRule before adding, so each call replaces earlier
 * rules for that path. Errors are logged through DeveloperLog.
 */
using NetFwTypeLib;
using System;

namespace FenvoTro
{
    public class Firewall
    {
        /// <summary>
        /// 6 and 17 are the IP protocol numbers of TCP and UDP; 256 is the firewall API's
        /// any-protocol value, the only one used here.
        /// </summary>
        public enum ProtocolType
        {
            Tcp = 6,
            Udp = 17,
            Any = 256
        }

        /// <summary>
        /// Replaces block rules for processPath: FirewallStatus 1 adds an inbound rule, 2 an
        /// outbound one, and 3 adds both under one name. Other values add nothing yet still return
        /// true; false comes only from an exception reaching the outer catch.
        /// </summary>
        public static bool CheckAddFirewallRule(string processPath, int FirewallStatus)
        {
            INetFwPolicy2 NetFWPolicy;
            string ruleName;
            NET_FW_PROFILE_TYPE2_ profile;
            const ProtocolType protocol = ProtocolType.Any;
            bool result = false;
            try
            {
                // Case-insensitive substring test anywhere in the path, so "C:\Program
                // Files\App\a.exe" returns true without touching the firewall.
                if (processPath.IndexOf("program files", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    result = true;
                }
                else
                {
                    // Runs first so earlier matching rules are dropped; the lookup loop below
                    // therefore normally finds nothing and new rules get added.
                    CheckRemoveFirewallRule(processPath);
                    NetFWPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                    // Both new rules share this name: the log folder string followed directly by
                    // the path.
                    ruleName = AppPaths.GetLogFolder() + processPath;
                    profile = NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL;

                    foreach (INetFwRule rule in NetFWPolicy.Rules)
                    {
                        try
                        {
                            // A rule counts as existing only with the same application path
                            // (ignoring case), exactly the all-profiles mask and the Any protocol;
                            // such a match returns true at once and adds nothing.
                            if (!string.IsNullOrEmpty(rule.ApplicationName) && string.Compare(processPath, rule.ApplicationName, StringComparison.InvariantCultureIgnoreCase) == 0 && rule.Profiles == (int)profile && rule.Protocol == (int)protocol)
                            {
                                return true;
                            }
                        }
                        catch (Exception err)
                        {
                            // A rule whose properties cannot be read is logged and skipped; the
                            // scan goes on.
                            DeveloperLog.LogError("Error while adding firewall rule:" + err.Message + Environment.NewLine + err.StackTrace);
                        }
                    }

                    // Inbound block for status 1 or 3; the rule applies on every profile and
                    // interface type.
                    if (FirewallStatus == 1 || FirewallStatus == 3)
                    {
                        var fwRule = (INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                        fwRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
                        fwRule.Action = NET_FW_ACTION_.NET_FW_ACTION_BLOCK;
                        fwRule.Name = ruleName;
                        fwRule.ApplicationName = processPath;
                        fwRule.Profiles = (int)profile;
                        fwRule.Protocol = (int)protocol;
                        fwRule.Enabled = true;
                        fwRule.InterfaceTypes = "Any";

                        NetFWPolicy.Rules.Add(fwRule);
                    }

                    // Outbound block for status 2 or 3, built like the inbound rule apart from
                    // Direction.
                    if (FirewallStatus == 2 || FirewallStatus == 3)
                    {
                        var fwoutRule = (INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                        fwoutRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT;
                        fwoutRule.Action = NET_FW_ACTION_.NET_FW_ACTION_BLOCK;
                        fwoutRule.Name = ruleName;
                        fwoutRule.ApplicationName = processPath;
                        fwoutRule.Profiles = (int)profile;
                        fwoutRule.Protocol = (int)protocol;
                        fwoutRule.Enabled = true;
                        fwoutRule.InterfaceTypes = "Any";
                        NetFWPolicy.Rules.Add(fwoutRule);

                    }
                    result = true;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including creating the COM policy object, is logged and reported as
                // false.
                DeveloperLog.LogError("Add firewall rule:" + ex.Message + Environment.NewLine + ex.StackTrace);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Deletes, by rule name, every rule whose application path equals processPath ignoring
        /// case and that uses all profiles and the Any protocol. Returns true once the enumeration
        /// ends, even when nothing matched; false only if creating or enumerating the policy
        /// throws.
        /// </summary>
        public static bool CheckRemoveFirewallRule(string processPath)
        {
            string ruleName;
            NET_FW_PROFILE_TYPE2_ profile;
            const ProtocolType protocol = ProtocolType.Any;
            var result = false;

            try
            {
                INetFwPolicy2 policy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));

                ruleName = AppPaths.GetLogFolder() + processPath;
                profile = NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL;

                foreach (INetFwRule rule in policy.Rules)
                {
                    try
                    {
                        // Skips rules without an application path or whose path, profile mask or
                        // protocol differs.
                        if (string.IsNullOrEmpty(rule.ApplicationName) || string.Compare(processPath, rule.ApplicationName, StringComparison.InvariantCultureIgnoreCase) != 0 || rule.Profiles != (int)profile || rule.Protocol != (int)protocol) continue;
                        policy.Rules.Remove(rule.Name);
                    }
                    catch (Exception err)
                    {
                        DeveloperLog.LogError("Error while removing firewall rule:" + err.Message + Environment.NewLine + err.StackTrace);
                    }
                }
                result = true;
            }
            catch (Exception exc)
            {
                DeveloperLog.LogError("Error while removing firewall rule:" + exc.Message + Environment.NewLine + exc.StackTrace);
            }

            return result;
        }

        //Cleanup firewall rules
        public static bool CleanupFirewallRules()
        {
            string ruleName;
            NET_FW_PROFILE_TYPE2_ profile;
            const ProtocolType protocol = ProtocolType.Any;
            var result = false;
            try
            {
                INetFwPolicy2 policy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                // Rule names starting with this prefix, ignoring case, are read as prefix plus
                // file path: "BrasaVik vC:\a.exe" is checked as C:\a.exe and removed only when
                // that file no longer exists.
                ruleName = "BrasaVik v";
                profile = NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL;

                foreach (INetFwRule rule in policy.Rules)
                {
                    try
                    {
                        // An error on a single rule is swallowed by the empty catch, and that rule
                        // stays in place.
                        if (rule.Name.ToLower().StartsWith(ruleName.ToLower()) && rule.Profiles == (int)profile && rule.Protocol == (int)protocol && !System.IO.File.Exists(rule.Name.Replace(ruleName, null)))
                        {
                            policy.Rules.Remove(rule.Name);
                        }
                    }
                    catch
                    {
                    }
                }
                result = true;
            }
            catch (Exception exc)
            {
                DeveloperLog.LogError("Error while removing firewall rule:" + exc.Message + Environment.NewLine + exc.StackTrace);
            }
            return result;
        }

        //Clear all brasavik firewall rules
        public static bool ClearFirewallRules()
        {
            string ruleName;
            NET_FW_PROFILE_TYPE2_ profile;
            const ProtocolType protocol = ProtocolType.Any;
            var result = false;

            try
            {
                INetFwPolicy2 policy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                // Shorter prefix than in CleanupFirewallRules, so it also covers the "BrasaVik v"
                // rules; every rule starting with it (ignoring case) with all profiles and the Any
                // protocol is removed, with no file check.
                ruleName = "BrasaVik";
                profile = NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL;

                foreach (INetFwRule rule in policy.Rules)
                {
                    try
                    {
                        if (rule.Name.ToLower().StartsWith(ruleName.ToLower()) && rule.Profiles == (int)profile && rule.Protocol == (int)protocol)
                        {
                            policy.Rules.Remove(rule.Name);
                        }
                    }
                    catch
                    {
                    }
                }
                result = true;
            }
            catch (Exception exc)
            {
                DeveloperLog.LogError("Error while removing firewall rule:" + exc.Message + Environment.NewLine + exc.StackTrace);
            }

            return result;
        }
    }
}
