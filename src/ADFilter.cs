using System;
using System.DirectoryServices.AccountManagement;

namespace GalriVik
{
    public class ADFilter: AdvancedFilters
    {
        // add wrappers for the additional filters id like new when-changed filter
        // custom filter needs reference to this to work, 
        protected internal ADFilter(Principal p) : base(p) { }
        /// <summary>
        /// Adds a whenChanged &gt; value clause to the LDAP query; callers pass a generalized-time
        /// string built by ADUpdater.ToGeneralizedTime.
        /// </summary>
        public void ChangedSince(object value)
        {
            this.AdvancedFilterSet("whenChanged", value, typeof(DateTime), MatchType.GreaterThan);
        }
        /// <summary>
        /// Restricts results by objectCategory, which narrows the objectClass filter.
        /// </summary>
        public void ObjectCategory(String category, MatchType matchType)
        {
            this.AdvancedFilterSet("objectCategory", category, typeof(String), matchType);
        }
    }
}
