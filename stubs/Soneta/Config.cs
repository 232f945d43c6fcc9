// Stand-in for enova365 (Soneta.Config): the configuration tree that add-ons keep their settings
// in, one tree per Login. Only what enova365.Mailer and its start call.
using System.Collections.Generic;
using Soneta.Business;

namespace Soneta.Config
{
    public class CfgManager
    {
        public CfgManager(Session session) { Root = session.Login.Konfiguracja; }
        public CfgNode Root { get; }
    }

    public class CfgNode
    {
        readonly Dictionary<string, CfgNode> wezly = new Dictionary<string, CfgNode>();
        readonly Dictionary<string, CfgAttribute> atrybuty = new Dictionary<string, CfgAttribute>();
        public CfgNode FindSubNode(string name) => wezly.GetValueOrDefault(name);
        public CfgNode AddSubNode(string name) => wezly.TryGetValue(name, out var w) ? w : wezly[name] = new CfgNode();
        public CfgAttribute FindAttribute(string name) => atrybuty.GetValueOrDefault(name);
        public void SetAttribute(string name, object value) => atrybuty[name] = new CfgAttribute { Value = value };
    }

    public class CfgAttribute
    {
        public object Value { get; set; }
    }
}
