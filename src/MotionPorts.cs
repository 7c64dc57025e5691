using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace Titanfall2VR.Core
{
    // The two UDP ports this installer sets up (Sim Racing Studio's export and
    // the SimHub "DiRT Rally" feed), and the rules for choosing different ones.
    internal sealed class MotionPorts
    {
        /// <summary>
        /// The default port values are also what BridgeArgs compares against: a port equal to its
        /// default is never passed on the bridge's command line.
        /// </summary>
        public const int DefaultSrs = Bundle.SrsApiPort;
        public const int DefaultLinkSimHub = Bundle.SimHubDirtPort;
        public const int Lowest = 1024;      // first port that may be chosen
        public const int Highest = 65535;    // last port that exists
        // What the two ports are called in messages.
        public const string SrsName = "Sim Racing Studio port";
        public const string LinkSimHubName = "SimHub \"DiRT Rally\" port";

        // Ports the motion link never sends to, because other programs' motion data uses them.
        public static readonly int[] LinkNever = new[] { 20777, 20778, 20792, 4123 };

        // The port fields in display order, each with its name,
        // its default, how to read it, and how to change it.
        internal sealed class Field
        {
            public string Id, Name;
            public int Default;
            public Func<MotionPorts, int> Get;
            public Action<MotionPorts, int> Set;
        }
        /// <summary>
        /// This order sets the order of Describe's output, of the checks in Refusal, and which
        /// field Refusal names first.
        /// </summary>
        public static readonly Field[] Fields = new[]
        {
            new Field { Id = "srs", Name = SrsName, Default = DefaultSrs,
                Get = p => p.SimRacingStudio, Set = (p, v) => p.SimRacingStudio = v },
            new Field { Id = "simhub", Name = LinkSimHubName, Default = DefaultLinkSimHub,
                Get = p => p.LinkSimHub, Set = (p, v) => p.LinkSimHub = v },
        };

        public int SimRacingStudio { get; set; } = DefaultSrs;  // the bridge's input
        public int LinkSimHub { get; set; } = DefaultLinkSimHub; // SimHub's output
        /// <summary>
        /// Each read returns a new instance, so a caller can change it without affecting anyone
        /// else.
        /// </summary>
        public static MotionPorts Standard => new MotionPorts();
        /// <summary>
        /// Kept out of JSON because it is derived from the two ports.
        /// </summary>
        [JsonIgnore]
        public bool IsStandard => Fields.All(f => f.Get(this) == f.Default);
        /// <summary>
        /// Lists the properties by hand, so a new port needs adding here as well as in Fields.
        /// </summary>
        public MotionPorts Copy() => new MotionPorts { SimRacingStudio = SimRacingStudio, LinkSimHub = LinkSimHub };
        public string Describe() => string.Join(", ", Fields.Select(f => f.Id + " " + Num(f.Get(this))));
        /// <summary>
        /// Invariant culture keeps the digits the same whatever the user's regional settings are.
        /// </summary>
        static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);
        // The message for a port outside the allowed range.
        public static string RangeMessage(string name) =>
            name + ": type a whole number from " + Lowest + " to " + Highest + ".";

        // A number as typed in a box or on a command line: whole, 1024-65535, no
        // sign and no other characters. Blank or anything else is refused (null).
        public static int? ParseNumber(string text)
        {
            var s = (text ?? "").Trim();
            // At most five digits keeps int.Parse from overflowing (99999 fits in an int), and the
            // digit-only check means it cannot throw. For example, "+2000" and "-1" are refused
            // here.
            if (s.Length == 0 || s.Length > 5 || !s.All(c => c >= '0' && c <= '9')) return null;
            var v = int.Parse(s, NumberStyles.None, CultureInfo.InvariantCulture);
            // For example, "80" and "65536" pass the digit check but are refused here.
            return v >= Lowest && v <= Highest ? v : null;
        }
        // Why these ports cannot be used (null when they can): a number outside
        // 1024-65535, one of the LinkNever ports, or two fields on one port.
        public string Refusal()
        {
            // Only the first broken rule is reported. The range check comes first, so a port of 0
            // gets the range message and not the duplicate one.
            foreach (var f in Fields)
            {
                var v = f.Get(this);
                if (v < Lowest || v > Highest) return RangeMessage(f.Name);
            }
            // The message below reads exactly four LinkNever entries by index, so keep it in step
            // with that array.
            foreach (var f in Fields)
              if (LinkNever.Contains(f.Get(this)))
                return f.Name + " cannot be " + LinkNever[0] + ", " + LinkNever[1] + ", "
                     + LinkNever[2] + " or " + LinkNever[3] + ": the motion link never sends to those ports, because other programs' motion data uses them.";
            // Compares every pair. With two fields that is a single comparison.
            for (var i = 0; i < Fields.Length; i++)
              for (var j = i + 1; j < Fields.Length; j++)
                if (Fields[i].Get(this) == Fields[j].Get(this))
                  return Fields[i].Name + " and " + Fields[j].Name + " are both " + Num(Fields[i].Get(this)) + ": each port must be different.";
            return null;
        }

        // The saved ports, or Standard if there are none or they are not usable.
        public static MotionPorts InUse(State st) =>
            st?.Ports == null || st.Ports.Refusal() != null ? Standard : st.Ports;

        // The arguments the bridge is started with: a port is only passed when it
        // differs from its default, and none are passed when the ports are not usable.
        public static string BridgeArgs(MotionPorts p, bool simHub)
        {
            var args = simHub ? Bundle.BridgeArgsSimHub : Bundle.BridgeArgsSrs;
            // Only the base flags are returned here, with no port flags.
            if (p == null || p.Refusal() != null) return args;
            // For example, srs 34000 with simhub 20779 adds only " --srs-port 34000".
            return args + (p.SimRacingStudio != DefaultSrs ? " --srs-port " + Num(p.SimRacingStudio) : "")
                        + (p.LinkSimHub != DefaultLinkSimHub ? " --out 127.0.0.1:" + Num(p.LinkSimHub) : "");
        }
        // The --ports command-line form: "default", or srs=/simhub= with a number.
        // Starts from `from` (Standard when none is given).
        public static MotionPorts Parse(string spec, MotionPorts from, out string error)
        {
            error = null;
            // "default", in any case, ignores `from` and returns the defaults.
            if (string.Equals((spec ?? "").Trim(), "default", StringComparison.OrdinalIgnoreCase))
                return Standard;
            // Works on a copy, so `from` is never changed, whether parsing succeeds or fails.
            var p = (from ?? Standard).Copy();
            // An empty spec yields one empty part and is refused. When an id is repeated the last
            // one wins: "srs=34000,srs=35000" gives 35000.
            foreach (var part in (spec ?? "").Split(','))
            {
                var kv = part.Split('=');
                // Anything other than exactly one '=' is refused; "srs=1=2" splits into three
                // parts.
                var f = kv.Length == 2 ? Fields.FirstOrDefault(x => x.Id.Equals(kv[0].Trim(), StringComparison.OrdinalIgnoreCase)) : null;
                if (f == null) { error = "--ports must be default, or srs=, simhub= with a number each, joined by commas."; return null; }
                var v = ParseNumber(kv[1]);
                if (v == null) { error = RangeMessage(f.Name); return null; }
                f.Set(p, v.Value);
            }
            // Only the range of each number is checked. A LinkNever port or two equal ports are
            // still returned, so callers must run Refusal themselves.
            return p;
        }
    }
}
