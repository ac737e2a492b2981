/*
 * Snapshots a directory group entry into a JSON-ready record. The constructor copies each
 * attribute once through GetPropertyValue, so later reads never go back to the directory. The
 * JsonProperty names fix the keys sent with groups_upload_changes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace GalriVik
{
    public class ADGroup
    {
        private DirectoryEntry entry;

        public ADGroup(DirectoryEntry entry)
        {
            this.entry = entry;

            this.CN = this.entry.GetPropertyValue<string>("cn");
            this.Description = this.entry.GetPropertyValue<string>("description");
            this.Name = this.entry.GetPropertyValue<string>("name");
            this.EMail = this.entry.GetPropertyValue<string>("mail");

            this.DistinguishedName = this.entry.GetPropertyValue<string>("distinguishedName");

            // Member is null, not an empty array, when the group has no member values, and it is
            // serialised as null.
            this.Member = GetValues("member");

            // A missing whenChanged gives default(DateTime), whose ToBinary value is 0.
            this.WhenChanged = this.entry.GetPropertyValue<DateTime>("whenChanged").ToBinary();
            this.ObjectGuid = this.entry.Guid.ToString();
            this.SAMAccountName = this.entry.GetPropertyValue<string>("sAMAccountName");
        }

        /// <summary>
        /// Copies every value of a multi-valued attribute as a string through ToString, and returns
        /// null when the attribute holds none.
        /// </summary>
        private string[] GetValues(string propName)
        {
            var list = new List<string>();
            if (this.entry.Properties[propName].Count > 0)
            {
                for (int idx = 0; idx < this.entry.Properties[propName].Count; idx++)
                {
                    list.Add(this.entry.Properties[propName][idx].ToString());
                }

                return list.ToArray();
            }

            return null;
        }

        [JsonProperty("cn")]
        public string CN { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("e_mail")]
        public string EMail { get; set; }

        [JsonProperty("distinguished_name")]
        public string DistinguishedName { get; set; }

        [JsonProperty("sam_account_name")]
        public string SAMAccountName { get; set; }

        [JsonProperty("member")]
        public string[] Member { get; set; }

        /// <summary>
        /// Uses the DateTime.ToBinary encoding, which ADUpdater reverses with FromBinary when it
        /// builds the changed-since filter.
        /// </summary>
        [JsonProperty("when_changed")]
        public long WhenChanged { get; set; }

        [JsonProperty("object_guid")]
        public string ObjectGuid { get; set; }
    }
}
