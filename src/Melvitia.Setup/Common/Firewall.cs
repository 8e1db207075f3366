/*
 * Checks, adds and removes inbound allow rules of Windows Firewall through late-bound COM calls on
 * dynamic objects. Each method gets a new policy object from GetPolicy, so no state is kept
 * between calls. A rule is identified by name, protocol number and a single local port held as
 * text.
 */
using System;

namespace Melvitia.Setup.Common
{
    /// <summary>
    /// Inbound rules of Windows Firewall, through its COM policy object HNetCfg.FwPolicy2.
    /// </summary>
    public static class Firewall
    {
        public enum ProtocolEnum
        {
            /// <summary>
            /// The values are the IP protocol numbers, passed to the rule's Protocol as int.
            /// </summary>
            Tcp = 6,
            Udp = 17
        }

        private const int NET_FW_RULE_DIR_IN = 1;
        private const int NET_FW_ACTION_ALLOW = 1;
        private const int NET_FW_PROFILE2_ALL = 0x7FFFFFFF;

        private static dynamic GetPolicy()
        {
            return Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
        }

        public static bool IsRuleSet(string name, ProtocolEnum protocol, int port)
        {
            foreach (dynamic rule in GetPolicy().Rules)
            {
                // LocalPorts is compared as text, so a rule covering "1433,1434" does not count as
                // set for port 1433; disabled, outbound or blocking rules of that name do not
                // count either.
                if (rule.Name == name && rule.Protocol == (int)protocol && rule.LocalPorts == port.ToString() &&
                    rule.Enabled && rule.Direction == NET_FW_RULE_DIR_IN && rule.Action == NET_FW_ACTION_ALLOW)
                {
                    return true;
                }
            }
            return false;
        }

        public static void AddRule(string name, ProtocolEnum protocol, int port)
        {
            dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true));
            rule.Name = name;
            rule.Protocol = (int)protocol;
            rule.LocalPorts = port.ToString();
            rule.Direction = NET_FW_RULE_DIR_IN;
            rule.Action = NET_FW_ACTION_ALLOW;
            rule.Profiles = NET_FW_PROFILE2_ALL;
            rule.Enabled = true;
            GetPolicy().Rules.Add(rule);
        }

        /// <summary>
        /// Removes every rule of that name.
        /// </summary>
        public static void RemoveRule(string name)
        {
            dynamic rules = GetPolicy().Rules;
            // Matches are counted first and removed afterwards, so the collection is not changed
            // while it is enumerated.
            int count = 0;
            foreach (dynamic rule in rules)
            {
                if (rule.Name == name)
                {
                    count++;
                }
            }
            for (int i = 0; i < count; i++)
            {
                rules.Remove(name);
            }
        }
    }
}
