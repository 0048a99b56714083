/*
 * Stand-in for the Halfling engine library's machine ID: a GUID that a game client sends to name
 * its machine. Its text is the GUID's "D" form, so TryParse and ToString round-trip, and an I.P.
 * address or any other text doesn't parse.
 */
using System;

namespace Halfling.Platforms
{
    public readonly struct MachineID : IEquatable<MachineID>
    {
        internal Guid Guid { get; }

        internal MachineID(Guid guid)
        {
            Guid = guid;
        }

        public static bool TryParse(string text, out MachineID machineID)
        {
            var success = Guid.TryParseExact(text, "D", out var guid);
            machineID = new MachineID(guid);
            return success;
        }

        public bool Equals(MachineID other) => Guid == other.Guid;
        public override bool Equals(object obj) => obj is MachineID other && Equals(other);
        public override int GetHashCode() => Guid.GetHashCode();
        public override string ToString() => Guid.ToString("D");
    }
}
