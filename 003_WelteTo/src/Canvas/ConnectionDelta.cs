/*
 * Describes one connection between two component parameters, keyed by the component id and the
 * parameter name on each end. Its value equality ignores case and leaves out the display names, so
 * it can serve as a key in sets or dictionaries.
 */
using System;

namespace WelteTo.Canvas
{
    internal struct ConnectionDelta : IEquatable<ConnectionDelta>
    {
        public string FromComponentId;   
        public string FromComponentName; 
        public string FromParam;
        public string ToComponentId;     
        public string ToComponentName;   
        public string ToParam;

        /// <summary>
        /// Two deltas are equal when both ids and both parameter names match, ignoring case.
        /// FromComponentName and ToComponentName are not compared, so a renamed component still
        /// matches.
        /// </summary>
        public bool Equals(ConnectionDelta other)
        {
            return string.Equals(FromComponentId, other.FromComponentId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(FromParam, other.FromParam, StringComparison.OrdinalIgnoreCase)
                && string.Equals(ToComponentId, other.ToComponentId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(ToParam, other.ToParam, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj) => obj is ConnectionDelta d && Equals(d);

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                // Null fields hash as the empty string. Only the four fields that Equals compares
                // go into the hash, so equal values always land in the same bucket.
                hash = hash * 31 + StringComparer.OrdinalIgnoreCase.GetHashCode(FromComponentId ?? "");
                hash = hash * 31 + StringComparer.OrdinalIgnoreCase.GetHashCode(FromParam ?? "");
                hash = hash * 31 + StringComparer.OrdinalIgnoreCase.GetHashCode(ToComponentId ?? "");
                hash = hash * 31 + StringComparer.OrdinalIgnoreCase.GetHashCode(ToParam ?? "");
                return hash;
            }
        }
    }
}
