// Stand-in for the Windows-only System.DirectoryServices: only the members GalriVik calls, filled from
// LDAP search results of System.DirectoryServices.Protocols.
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Globalization;

namespace System.DirectoryServices
{
    public class DirectoryEntry
    {
        internal DirectoryEntry(SearchResultEntry entry)
        {
            DistinguishedName = entry.DistinguishedName;
            foreach (DirectoryAttribute attribute in entry.Attributes.Values)
            {
                var values = new PropertyValueCollection();
                if (attribute.Name.Equals("objectGUID", StringComparison.OrdinalIgnoreCase))
                    values.AddRange(attribute.GetValues(typeof(byte[])));
                else if (attribute.Name.StartsWith("when", StringComparison.OrdinalIgnoreCase))
                    foreach (string value in attribute.GetValues(typeof(string)))
                        values.Add(DateTime.ParseExact(value, "yyyyMMddHHmmss.0Z", CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal));
                else
                    for (int i = 0; i < attribute.Count; i++)
                        values.Add(attribute[i]);
                Properties.Values[attribute.Name] = values;
            }
        }

        internal string DistinguishedName { get; }

        public PropertyCollection Properties { get; } = new PropertyCollection();

        public Guid Guid => new Guid((byte[])Properties["objectGUID"][0]);
    }

    public class PropertyCollection
    {
        internal readonly Dictionary<string, PropertyValueCollection> Values =
            new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        public PropertyValueCollection this[string propertyName] =>
            Values.TryGetValue(propertyName, out var values) ? values : new PropertyValueCollection();
    }

    public class PropertyValueCollection : List<object>
    {
    }

    public class DirectorySearcher
    {
        public int SizeLimit { get; set; }

        public int PageSize { get; set; }
    }
}
