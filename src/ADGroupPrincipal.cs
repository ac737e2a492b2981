/*
 * Group query-by-example principal whose two constructors each attach an ADFilter limited to
 * objectCategory Group, so a PrincipalSearcher using it matches only group-category objects;
 * ADUpdater adds whenChanged to this same filter.
 */
using System.DirectoryServices.AccountManagement;

namespace GalriVik
{
    [DirectoryObjectClass("group")]
    public class ADGroupPrincipal : GroupPrincipal
    {
        public ADGroupPrincipal(PrincipalContext context) : base(context)
        {
            this.ADFilter = new ADFilter(this);
            this.ADFilter.ObjectCategory("Group", MatchType.Equals);
        }

        public ADGroupPrincipal(PrincipalContext context, string samAccountName) : base(context, samAccountName)
        {
            this.ADFilter = new ADFilter(this);
            this.ADFilter.ObjectCategory("Group", MatchType.Equals);
        }

        public ADFilter ADFilter { get; set; }
    }
}
