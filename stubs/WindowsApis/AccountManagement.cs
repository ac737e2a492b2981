// Stand-in for the Windows-only System.DirectoryServices.AccountManagement: only the members GalriVik calls,
// doing the LDAP work (simple bind, paged subtree searches) through System.DirectoryServices.Protocols.
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Reflection;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain
    }

    public enum MatchType
    {
        Equals,
        GreaterThan
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DirectoryObjectClassAttribute : Attribute
    {
        public DirectoryObjectClassAttribute(string objectClass)
        {
            ObjectClass = objectClass;
        }

        public string ObjectClass { get; }
    }

    /// <summary>
    /// A connection bound to "host:port" with the given credentials; the container is the search base.
    /// </summary>
    public class PrincipalContext : IDisposable
    {
        private readonly LdapConnection connection;
        private readonly string container;

        public PrincipalContext(ContextType contextType, string name, string container, string userName, string password)
        {
            var hostPort = name.Split(':');
            var server = new LdapDirectoryIdentifier(hostPort[0], hostPort.Length > 1 ? int.Parse(hostPort[1]) : 389);
            connection = new LdapConnection(server, new NetworkCredential(userName, password), AuthType.Basic);
            connection.SessionOptions.ProtocolVersion = 3;
            connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
            connection.Bind();
            this.container = container;
        }

        /// <summary>
        /// Pages through a subtree search until the server's cookie is empty or sizeLimit entries (0: no limit) are found.
        /// </summary>
        internal List<DirectoryEntry> Search(string filter, int pageSize, int sizeLimit)
        {
            var request = new SearchRequest(container, filter, SearchScope.Subtree, null);
            var paging = new PageResultRequestControl(pageSize);
            request.Controls.Add(paging);
            var found = new List<DirectoryEntry>();
            do
            {
                var response = (SearchResponse)connection.SendRequest(request);
                found.AddRange(response.Entries.Cast<SearchResultEntry>().Select(e => new DirectoryEntry(e)));
                paging.Cookie = response.Controls.OfType<PageResultResponseControl>().Single().Cookie;
            } while (paging.Cookie.Length > 0 && (sizeLimit == 0 || found.Count < sizeLimit));
            return sizeLimit == 0 ? found : found.Take(sizeLimit).ToList();
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }

    /// <summary>
    /// A query by example: objectClass from DirectoryObjectClassAttribute plus the clauses of its AdvancedFilters;
    /// a found principal holds its entry.
    /// </summary>
    public class Principal : IDisposable
    {
        internal readonly List<string> Clauses = new List<string>();
        internal DirectoryEntry Entry;

        internal Principal(PrincipalContext context)
        {
            Context = context;
        }

        public PrincipalContext Context { get; }

        public string DistinguishedName => Entry?.DistinguishedName;

        public object GetUnderlyingObject() => Entry;

        internal string Filter() =>
            $"(&(objectClass={GetType().GetCustomAttribute<DirectoryObjectClassAttribute>().ObjectClass}){string.Concat(Clauses)})";

        internal static T FindByGuid<T>(T principal, string guid) where T : Principal
        {
            var escaped = string.Concat(Guid.Parse(guid).ToByteArray().Select(b => $"\\{b:x2}"));
            principal.Clauses.Add($"(objectGUID={escaped})");
            principal.Entry = principal.Context.Search(principal.Filter(), 1, 1).FirstOrDefault();
            return principal.Entry == null ? null : principal;
        }

        public void Dispose()
        {
        }
    }

    [DirectoryObjectClass("user")]
    public class UserPrincipal : Principal
    {
        public UserPrincipal(PrincipalContext context) : base(context)
        {
        }

        /// <summary>
        /// The password and enabled arguments are ignored here; the Windows class sets both on the
        /// new principal.
        /// </summary>
        public UserPrincipal(PrincipalContext context, string samAccountName, string password, bool enabled) : base(context)
        {
            Clauses.Add($"(sAMAccountName={samAccountName})");
        }

        /// <summary>
        /// identityValue must be a GUID string here, or Guid.Parse throws; the Windows class also
        /// accepts names, distinguished names and SIDs.
        /// </summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue) =>
            FindByGuid(new UserPrincipal(context), identityValue);
    }

    [DirectoryObjectClass("group")]
    public class GroupPrincipal : Principal
    {
        public GroupPrincipal(PrincipalContext context) : base(context)
        {
        }

        public GroupPrincipal(PrincipalContext context, string samAccountName) : base(context)
        {
            Clauses.Add($"(sAMAccountName={samAccountName})");
        }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue) =>
            FindByGuid(new GroupPrincipal(context), identityValue);
    }

    public class AdvancedFilters
    {
        private readonly Principal principal;

        protected internal AdvancedFilters(Principal p)
        {
            principal = p;
        }

        /// <summary>
        /// Adds a clause to the principal's query; GreaterThan means strictly after, as LDAP has only &gt;=.
        /// </summary>
        protected void AdvancedFilterSet(string attribute, object value, Type objectType, MatchType mt)
        {
            principal.Clauses.Add(mt == MatchType.GreaterThan
                ? $"(&({attribute}>={value})(!({attribute}={value})))"
                : $"({attribute}={value})");
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly IEnumerable<T> results;

        internal PrincipalSearchResult(IEnumerable<T> results)
        {
            this.results = results;
        }

        public IEnumerator<T> GetEnumerator() => results.GetEnumerator();

        Collections.IEnumerator Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class PrincipalSearcher : IDisposable
    {
        private readonly DirectorySearcher searcher = new DirectorySearcher();

        public Principal QueryFilter { get; set; }

        public object GetUnderlyingSearcher() => searcher;

        public Principal FindOne() => Find(1, 1).FirstOrDefault();

        public PrincipalSearchResult<Principal> FindAll() =>
            new PrincipalSearchResult<Principal>(Find(searcher.PageSize, searcher.SizeLimit));

        /// <summary>
        /// Every hit comes back as a plain Principal, whereas the Windows class gives a
        /// UserPrincipal or GroupPrincipal.
        /// </summary>
        private IEnumerable<Principal> Find(int pageSize, int sizeLimit) =>
            QueryFilter.Context.Search(QueryFilter.Filter(), pageSize, sizeLimit)
                .Select(entry => new Principal(QueryFilter.Context) { Entry = entry });

        public void Dispose()
        {
        }
    }
}
