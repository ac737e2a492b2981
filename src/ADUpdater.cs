/*
 * Synchronises directory users and groups with a remote API. Update builds the LDAP host and
 * checks that the directory answers by deriving a domain name from one user, then runs the user
 * pass and the group pass in turn. Each pass asks the server for a mark in DateTime.ToBinary form.
 * When the mark is positive, the pass first hides server records whose GUIDs no longer resolve,
 * then uploads only objects changed after the mark; a mark of zero uploads everything. Batches of
 * 512 go out one after another through ExecutePaged, and failures end a step quietly instead of
 * throwing.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Threading.Tasks;

namespace GalriVik
{
    internal static class ADUpdater
    {
        public static async Task Update(IAPIClient api, IConfigurationRoot cfg)
        {
            // With no port configured, the LDAP default 389 is appended, so host "dc01" becomes
            // "dc01:389", while port "636" gives "dc01:636".
            string host = cfg.GetSection("host").Value;
            string port = cfg.GetSection("port").Value;
            if (!String.IsNullOrWhiteSpace(port))
            {
                host = $"{host}:{port}";
            }
            else
            {
                host += ":389";
            }

            string path = cfg.GetSection("path").Value;
            string user = cfg.GetSection("user").Value;
            string password = cfg.GetSection("password").Value;

            // A null or blank name means the probe search threw or found no user, so nothing is
            // synced.
            var domainName = GetDomainName(host, path, user, password);
            if (String.IsNullOrWhiteSpace(domainName))
            {
                return;
            }

            // Users finish before groups start, and each pass catches its own exceptions, so a
            // failed user pass still lets groups run.
            Dictionary<string, ADUser> changedUsers = await UpdateUsers(cfg, host, path, user, password, api);
            await UpdateGroups(cfg, host, path, user, password, api);
        }

        /// <summary>
        /// Finds one person object and turns its distinguished name into a dotted domain:
        /// "CN=User1,OU=Staff,DC=corp,DC=example,DC=com" keeps the three dc= parts and returns
        /// "corp.example.com". Any exception, or no match, returns null.
        /// </summary>
        public static string GetDomainName(string host, string path, string user, string password)
        {
            Principal p;

            try
            {
                using (var context = new PrincipalContext(ContextType.Domain, host, path, user, password))
                {
                    using (var searchPrincipal = new ADUserPrincipal(context))
                    {
                        using (var searcher = new PrincipalSearcher())
                        {
                            searcher.QueryFilter = searchPrincipal;
                            using (p = searcher.FindOne())
                            {
                                if (p != null)
                                {
                                    var names = p.DistinguishedName.Split(",".ToCharArray())
                                        .Where(x => x.StartsWith("dc=", StringComparison.InvariantCultureIgnoreCase))
                                        .Select(x => x.Substring(3)).ToList();
                                    return string.Join(".", names.ToArray());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }


            return null;
        }

        /// <summary>
        /// The return value tells the cases apart: null when the maxdate call fails, an empty
        /// dictionary when its result is not a number or anything throws, and otherwise the
        /// uploaded users keyed by distinguished name.
        /// </summary>
        public static async Task<Dictionary<string, ADUser>> UpdateUsers(IConfigurationRoot cfg, string host, string path, string user, string password, IAPIClient api)
        {
            try
            {
                var dic = new Dictionary<string, ADUser>();

                var maxDateRes = await api.Call(new { action = "users_maxdate" });
                if (!maxDateRes.Success)
                {
                    return null;
                }

                long maxDate;
                // GetResult returns null for a missing or unparsable Result, TryParse then fails,
                // and the pass stops with an empty map.
                if (!long.TryParse(maxDateRes.GetResult<string>(), out maxDate))
                {
                    return dic;
                }

                // Hiding runs only on incremental passes; with a mark of zero or below, no hide
                // step runs and every user is uploaded.
                if (maxDate > 0)
                {
                    await HideUsers(cfg, host, path, user, password, api, maxDate);
                }
                dic = await UploadUsers(cfg, host, path, user, password, api, maxDate);
                return dic;
            }
            catch(Exception)
            {
            }

            return new Dictionary<string, ADUser>();
        }

        /// <summary>
        /// Gets the GUIDs the server still shows, looks each one up in the directory in turn, and
        /// sends those that no longer resolve to users_hide in batches.
        /// </summary>
        private static async Task HideUsers(IConfigurationRoot cfg, string host, string path, string user, string password, IAPIClient api, long maxDate)
        {
            var res = await api.Call(new { action = "users_visible_guids" });
            if (!res.Success)
            {
                return;
            }

            var db_guids = res.GetResult<string[]>();
            using (var context = new PrincipalContext(ContextType.Domain, host, path, user, password))
            {
                using (var searchPrincipal = new ADUserPrincipal(context))
                {
                    using (var searcher = new PrincipalSearcher())
                    {
                        searcher.QueryFilter = searchPrincipal;
                        var del_guids = new List<string>();
                        foreach (var g in db_guids)
                        {
                            // FindByIdentity matches the string against the identity types it
                            // fits, including a GUID; null means no such user exists in this
                            // context.
                            using (var u = UserPrincipal.FindByIdentity(searchPrincipal.Context, g))
                            {
                                if (u == null)
                                {
                                    del_guids.Add(g);
                                }
                            }
                        }

                        if (del_guids.Count > 0)
                        {
                            await del_guids.ExecutePaged(512, async list =>
                            {
                                var users_hide_res = await api.Call(new { action = "users_hide", guids = list.ToArray() });
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With a positive mark, adds whenChanged greater than the mark to the person filter, so
        /// only changed users are read; otherwise every person is read.
        /// </summary>
        private static async Task<Dictionary<string, ADUser>> UploadUsers(IConfigurationRoot cfg, string host, string path, string user, string password, IAPIClient api, long maxDate)
        {

            var dic = new Dictionary<string, ADUser>();

            using (var context = new PrincipalContext(ContextType.Domain, host, path, user, password))
            {
                using (var searchPrincipal = new ADUserPrincipal(context))
                {
                    using (var searcher = new PrincipalSearcher())
                    {
                        if (maxDate > 0)
                        {
                            // The mark uses the same encoding as ADUser.WhenChanged, so FromBinary
                            // restores the DateTime before it is formatted for LDAP.
                            DateTime changedSince = DateTime.FromBinary(maxDate);
                            searchPrincipal.ADFilter.ChangedSince(ToGeneralizedTime(changedSince));
                        }

                        searcher.QueryFilter = searchPrincipal;
                        // Setting PageSize turns on paged LDAP search, so results beyond the
                        // server's per-query limit arrive in pages of 1000; SizeLimit 0 sets no
                        // client cap.
                        var ds = (DirectorySearcher)searcher.GetUnderlyingSearcher();
                        ds.SizeLimit = 0;
                        ds.PageSize = 1000;
                        List<ADUser> all;
                        // Each principal, and with it its entry, is disposed once read.
                        using (var results = searcher.FindAll())
                        {
                            // ADUser copies every attribute in its constructor, so nothing reads
                            // the entry after it is disposed.
                            all = results
                                .Select(x => { using (x) { return new ADUser(x.GetUnderlyingObject() as DirectoryEntry); } })
                                .ToList();
                        }

                        // Sent in batches of 512, one after another, like hiding.
                        await all.ExecutePaged(512, async list =>
                        {
                            // No batch's response is inspected, so every later batch is still
                            // sent.
                            var users_upload_res = await api.Call(new { action = "users_upload_changes", users = list });
                        });

                        // ToDictionary throws on a duplicate or null distinguished name; that
                        // exception reaches the catch in UpdateUsers, which then returns an empty
                        // map although the upload has already happened.
                        dic = all.ToDictionary(u => u.DistinguishedName, u => u);
                    }
                }
            }

            return dic;
        }

        /// <summary>
        /// Follows the same flow as UpdateUsers for groups, but any failure just returns and the
        /// uploaded list is discarded.
        /// </summary>
        private static async Task UpdateGroups(IConfigurationRoot cfg, string host, string path, string user, string password, IAPIClient api)
        {
            try
            {
                var maxDateRes = await api.Call(new { action = "groups_maxdate" });
                if (!maxDateRes.Success)
                {
                    return;
                }

                long maxDate;
                if (!long.TryParse(maxDateRes.GetResult<string>(), out maxDate))
                {
                    return;
                }

                if (maxDate > 0)
                {
                    await HideGroups(cfg, host, path, user, password, api, maxDate);
                }
                var uploadResult = await UploadGroups(cfg, host, path, user, password, api, maxDate);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Group counterpart of HideUsers: server GUIDs that GroupPrincipal.FindByIdentity cannot
        /// resolve are sent to groups_hide in batches of 512.
        /// </summary>
        private static async Task HideGroups(IConfigurationRoot cfg, string host, string path, string user, string password, IAPIClient api, long maxDate)
        {
            var res = await api.Call(new { action = "groups_visible_guids" });
            if (!res.Success)
            {
                return;
            }

            var db_guids = res.GetResult<string[]>();
            using (var context = new PrincipalContext(ContextType.Domain, host, path, user, password))
            {
                using (var searchPrincipal = new ADGroupPrincipal(context))
                {
                    using (var searcher = new PrincipalSearcher())
                    {
                        searcher.QueryFilter = searchPrincipal;
                        var del_guids = new List<string>();
                        foreach (var g in db_guids)
                        {
                            using (var u = GroupPrincipal.FindByIdentity(searchPrincipal.Context, g))
                            {
                                if (u == null)
                                {
                                    del_guids.Add(g);
                                }
                            }
                        }

                        if (del_guids.Count > 0)
                        {
                            await del_guids.ExecutePaged(512, async list =>
                            {
                                var groups_hide_res = await api.Call(new { action = "groups_hide", guids = list.ToArray() });
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads all group-category objects, narrowed by whenChanged when the mark is positive,
        /// converts each to an ADGroup before disposing it, uploads them 512 per
        /// groups_upload_changes call and returns the full list.
        /// </summary>
        private static async Task<List<ADGroup>> UploadGroups(IConfigurationRoot cfg, string host, string path, string user, string password, IAPIClient api, long maxDate)
        {
            List<ADGroup> list = new List<ADGroup>();
            using (var context = new PrincipalContext(ContextType.Domain, host, path, user, password))
            {
                using (var searchPrincipal = new ADGroupPrincipal(context))
                {
                    using (var searcher = new PrincipalSearcher())
                    {
                        if (maxDate > 0)
                        {
                            DateTime changedSince = DateTime.FromBinary(maxDate);
                            searchPrincipal.ADFilter.ChangedSince(ToGeneralizedTime(changedSince));
                        }


                        searcher.QueryFilter = searchPrincipal;
                        var ds = (DirectorySearcher)searcher.GetUnderlyingSearcher();
                        ds.SizeLimit = 0;
                        ds.PageSize = 1000;
                        using (var results = searcher.FindAll())
                        {
                            list = results
                                .Select(x => { using (x) { return new ADGroup(x.GetUnderlyingObject() as DirectoryEntry); } })
                                .ToList();
                        }

                        await list.ExecutePaged(512, async c =>
                        {
                            var groups_upload_res = await api.Call(new { action = "groups_upload_changes", groups = c });
                        });
                    }
                }
            }

            return list;
        }

        private static async Task SetGroupMembers(IConfigurationRoot cfg, string host, string path, string user, string password, IAPIClient api)
        {
        }

        /// <summary>
        /// Produces fourteen digits from the value's year-to-second fields, followed by the literal
        /// text ".0Z"; the fields are used as stored, with no conversion based on Kind.
        /// </summary>
        public static String ToGeneralizedTime(DateTime dateTime)
        {
            // yyyyMMddHHmmss+HHmm or yyyyMMddHHmmssZ or yyyyMMddHHmmss-HHmm
            return dateTime.ToString("yyyyMMddHHmmss.0Z");
        }

        /// <summary>
        /// Calls action once per consecutive slice and awaits each call before the next: 1100 items
        /// with pageSize 512 give pages of 512, 512 and 76, and the last page is flushed when left
        /// reaches 0. A null or empty list makes no call. The same page list is reused and cleared
        /// after each call, so action must not keep a reference to it.
        /// </summary>
        public static async Task ExecutePaged<T>(this List<T> list, int pageSize, Func<List<T>, Task> action)
        {
            if (list == null || list.Count == 0) return;
            List<T> page = new List<T>();
            int left = list.Count;
            foreach (var item in list)
            {
                page.Add(item);
                left--;
                if (page.Count >= pageSize || left <= 0)
                {
                    await action.Invoke(page);
                    page.Clear();
                }
            }
        }
    }
}
