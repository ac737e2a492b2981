using System;
using System.DirectoryServices.AccountManagement;

namespace GalriVik
{
    /// <summary>
    /// Define the DirectoryObjectClass and other attributes for a user object in AD.
    /// 
    /// Normally, the PrincipalSearcher will only search for a user. However, by applying the DirectoryObjectClass
    /// attribute to a Principal, this will tell the PrincipalSearcher to change its search parameters.
    /// </summary>
    [DirectoryObjectClass("user")]
    public sealed class ADUserPrincipal : UserPrincipal
    {
        /// <summary>
        /// Every search built from this principal also requires objectCategory=Person, so only
        /// person objects of class user match.
        /// </summary>
        public ADUserPrincipal(PrincipalContext context) : base(context)
        {
            this.ADFilter = new ADFilter(this);
            this.ADFilter.ObjectCategory("Person", MatchType.Equals);
        }

        public ADUserPrincipal(PrincipalContext context, string samAccountName, string password, bool enabled) :
            base(context, samAccountName, password, enabled)
        {
            this.ADFilter = new ADFilter(this);
            this.ADFilter.ObjectCategory("Person", MatchType.Equals);
        }

        /// <summary>
        /// Lets callers add extra LDAP clauses, such as ChangedSince, before the principal is used
        /// as a query filter.
        /// </summary>
        public ADFilter ADFilter { get; set; }
    }
}
