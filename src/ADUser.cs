/*
 * Copies a directory person entry into a flat record for users_upload_changes. Every field is read
 * once in the constructor, so the entry can be disposed right afterwards. The JsonProperty names
 * set the snake_case keys the server receives.
 */
using Newtonsoft.Json;
using System;
using System.DirectoryServices;

namespace GalriVik
{
    public class ADUser
    {
        private DirectoryEntry entry;
        public ADUser(DirectoryEntry entry)
        {
            this.entry = entry;
            this.FirstName = entry.GetPropertyValue<string>("givenName");
            this.LastName = entry.GetPropertyValue<string>("sn");
            this.DisplayName = entry.GetPropertyValue<string>("displayName");
            this.TelephoneNumber = entry.GetPropertyValue<string>("telephoneNumber");
            // When mail is missing or not a string, userPrincipalName is used as the address
            // instead.
            this.EMail = entry.GetPropertyValue<string>("mail") ?? entry.GetPropertyValue<string>("userPrincipalName");
            this.SAMAccountName = entry.GetPropertyValue<string>("sAMAccountName");
            this.DistinguishedName = entry.GetPropertyValue<string>("distinguishedName");
            this.JobTitle = entry.GetPropertyValue<string>("title");
            this.Department = entry.GetPropertyValue<string>("department");
            this.Company = entry.GetPropertyValue<string>("company");
            // Manager holds the raw attribute value, which in the directory is the manager's
            // distinguished name rather than a display name.
            this.Manager = entry.GetPropertyValue<string>("manager");
            // An absent whenChanged yields default(DateTime), which serialises as 0.
            this.WhenChanged = entry.GetPropertyValue<DateTime>("whenChanged").ToBinary();
            this.ObjectGuid = entry.Guid.ToString();
        }

        /// <summary>
        /// Leaves every property null or zero, with no entry attached.
        /// </summary>
        public ADUser() { }



        
        [JsonProperty("first_name")]
        public string FirstName { get; set; }
        
        [JsonProperty("last_name")]
        public string LastName { get; set; }
        
        [JsonProperty("display_name")]
        public string DisplayName { get; set; }
        
        [JsonProperty("telephone_number")]
        public string TelephoneNumber { get; set; }
        
        [JsonProperty("e_mail")]
        public string EMail { get; set; }
        
        [JsonProperty("sam_account_name")]
        public string SAMAccountName { get; set; }
        
        [JsonProperty("distinguished_name")]
        public string DistinguishedName { get; set; }
        
        [JsonProperty("job_title")]
        public string JobTitle { get; set; }
        
        [JsonProperty("department")]
        public string Department { get; set; }

        [JsonProperty("company")] public string Company { get; set; }
        [JsonProperty("manager")] public string Manager { get; set; }
        
        /// <summary>
        /// ADUpdater decodes the users_maxdate result with FromBinary, so that result and this
        /// field must share the DateTime.ToBinary encoding.
        /// </summary>
        [JsonProperty("when_changed")]
        public long WhenChanged { get; set; }

        [JsonProperty("object_guid")]
        public string ObjectGuid { get; set; }

    }
}
