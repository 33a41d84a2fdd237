// STAND-IN for the Windows Firewall's COM API (NetFwTypeLib), which these machines lack.
// The classes answer Interaction.CreateObject("HNetCfg.FwPolicy2") and ("HNetCfg.FWRule") by
// their ProgId; the rules are kept in memory, one list for the whole machine (process).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    public enum NET_FW_PROFILE_TYPE2_
    {
        NET_FW_PROFILE2_ALL = 2147483647,
    }

    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1,
        NET_FW_RULE_DIR_OUT = 2,
    }

    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_BLOCK = 0,
    }

    public interface INetFwRule
    {
        string Name { get; set; }
        string ApplicationName { get; set; }
        NET_FW_RULE_DIRECTION_ Direction { get; set; }
        NET_FW_ACTION_ Action { get; set; }
        int Profiles { get; set; }
        int Protocol { get; set; }
        bool Enabled { get; set; }
        string InterfaceTypes { get; set; }
    }

    public interface INetFwRules : IEnumerable
    {
        void Add(INetFwRule rule);
        void Remove(string name);
    }

    public interface INetFwPolicy2
    {
        INetFwRules Rules { get; }
    }

    [ProgId("HNetCfg.FWRule")]
    public class NetFwRule : INetFwRule
    {
        public string Name { get; set; }
        public string ApplicationName { get; set; }
        public NET_FW_RULE_DIRECTION_ Direction { get; set; }
        public NET_FW_ACTION_ Action { get; set; }
        public int Profiles { get; set; }
        public int Protocol { get; set; }
        public bool Enabled { get; set; }
        public string InterfaceTypes { get; set; }
    }

    [ProgId("HNetCfg.FwPolicy2")]
    public class NetFwPolicy2 : INetFwPolicy2
    {
        private static readonly NetFwRules rules = new NetFwRules();

        public INetFwRules Rules
        {
            get { return rules; }
        }
    }

    internal class NetFwRules : INetFwRules
    {
        private readonly List<INetFwRule> rules = new List<INetFwRule>();

        public void Add(INetFwRule rule)
        {
            lock (rules)
            {
                rules.Add(rule);
            }
        }

        /* Removes the first rule of that name. */
        public void Remove(string name)
        {
            lock (rules)
            {
                int i = rules.FindIndex(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
                if (i >= 0)
                {
                    rules.RemoveAt(i);
                }
            }
        }

        /* Enumerates a copy, so rules can be removed while they are enumerated. */
        public IEnumerator GetEnumerator()
        {
            lock (rules)
            {
                return rules.ToArray().GetEnumerator();
            }
        }
    }
}
