/*
 * Exercises the firewall helpers against the live Windows Firewall rule set through the
 * NetFwTypeLib COM policy. It reads every rule back to see what the helpers added or removed. Each
 * test adds blocking rules for generated paths and checks them through BlockingDirectionsFor. It
 * then removes what it added, so the next test starts from the same rule list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenvoTro;
using NetFwTypeLib;
using Xunit;

namespace Security.Tests
{
    public class FirewallTests
    {
        /// <summary>
        /// Rule names are this prefix, a space and the program path. BlockingDirectionsFor matches
        /// the whole name, so a rule for the same path under any other name is not counted.
        /// </summary>
        private const string RulePrefix = "BrasaVik Automatic Blocking Rule";

        /// <summary>
        /// Builds a new list of every rule on each call, so counts taken before and after an action
        /// can be compared.
        /// </summary>
        private static List<INetFwRule> Rules()
        {
            return new NetFwPolicy2().Rules.Cast<INetFwRule>().ToList();
        }

        /// <summary>
        /// Keeps only enabled block rules on all interface types whose name and application match
        /// the path. The directions are sorted, inbound before outbound, so the comparisons don't
        /// depend on enumeration order.
        /// </summary>
        private static NET_FW_RULE_DIRECTION_[] BlockingDirectionsFor(string path)
        {
            return Rules().Where(r => r.ApplicationName == path && r.Name == RulePrefix + " " + path && r.Action == NET_FW_ACTION_.NET_FW_ACTION_BLOCK && r.Enabled && r.InterfaceTypes == "All")
                .Select(r => r.Direction).OrderBy(d => d).ToArray();
        }

        [Fact]
        public void BlockingRulesFollowTheStatusAndAreReplacedOrRemovedAsOneSet()
        {
            string path = TestFiles.NewPath("blocked.exe");
            var inbound = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
            var outbound = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT;

            // Status 1 gives one inbound rule, 2 one outbound rule and 3 both. Each call replaces
            // the earlier set, so after status 2 no inbound rule is left.
            Assert.True(Firewall.CheckAddFirewallRule(path, 1));
            Assert.Equal(new[] { inbound }, BlockingDirectionsFor(path));
            Assert.True(Firewall.CheckAddFirewallRule(path, 2));
            Assert.Equal(new[] { outbound }, BlockingDirectionsFor(path));
            Assert.True(Firewall.CheckAddFirewallRule(path, 3));
            Assert.Equal(new[] { inbound, outbound }, BlockingDirectionsFor(path));
            // Repeating status 3 must not duplicate rules; there is still one rule per direction.
            Assert.True(Firewall.CheckAddFirewallRule(path, 3));
            Assert.Equal(new[] { inbound, outbound }, BlockingDirectionsFor(path));

            // One call removes the rules for every direction at once.
            Assert.True(Firewall.CheckRemoveFirewallRule(path));
            Assert.Empty(BlockingDirectionsFor(path));
        }

        [Fact]
        public void InstalledProgramsAddNoRuleAndOtherWindowsPathsDo()
        {
            // A path under Program Files is accepted (true) yet must leave the total rule count
            // unchanged.
            int before = Rules().Count;
            Assert.True(Firewall.CheckAddFirewallRule(@"C:\Program Files\Tool\tool.exe", 3));
            Assert.Equal(before, Rules().Count);

            // A path in another folder, with a lower-case drive letter, gets both directions.
            string path = @"c:\apps\tool.exe";
            Assert.True(Firewall.CheckAddFirewallRule(path, 3));
            Assert.Equal(2, BlockingDirectionsFor(path).Length);
            Firewall.CheckRemoveFirewallRule(path);
        }

        [Fact]
        public void ClearFirewallRulesRemovesOnlyTheBlockingRules()
        {
            // A rule whose name lacks the prefix must survive the clear. The assertion below
            // compares the whole rule list with this single rule, so the store is expected to hold
            // nothing else.
            var other = new NetFwRule { Name = "Another program's rule", ApplicationName = "/usr/bin/other", Profiles = int.MaxValue, Protocol = 256 };
            new NetFwPolicy2().Rules.Add(other);
            Firewall.CheckAddFirewallRule(TestFiles.NewPath("a.exe"), 3);
            Firewall.CheckAddFirewallRule(TestFiles.NewPath("b.exe"), 1);

            Assert.True(Firewall.ClearFirewallRules());
            Assert.Equal(new[] { other }, Rules());
            // Removed by name afterwards so the next test's rule counts start from the same list.
            new NetFwPolicy2().Rules.Remove(other.Name);
        }

        [Fact]
        public void CleanupKeepsTheRulesOfProgramsThatExistAndDropsTheOthers()
        {
            // Only present.exe is written to disk; the path for gone.exe is never created.
            string present = TestFiles.NewPath("present.exe");
            File.WriteAllText(present, "program");
            string gone = TestFiles.NewPath("gone.exe");
            Firewall.CheckAddFirewallRule(present, 2);
            Firewall.CheckAddFirewallRule(gone, 2);

            // Cleanup keeps the rule whose file exists and drops the one whose file is missing.
            Assert.True(Firewall.CleanupFirewallRules());
            Assert.Single(BlockingDirectionsFor(present));
            Assert.Empty(BlockingDirectionsFor(gone));
            Firewall.CheckRemoveFirewallRule(present);
        }
    }
}
