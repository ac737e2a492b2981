using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GalriVik.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// Six random hex characters keep names apart from users and groups left in the shared DC
        /// by earlier runs.
        /// </summary>
        private static readonly string Suffix = Guid.NewGuid().ToString("N")[..6];

        /// <summary>Waits until the last request of that action is the one given ("action count").</summary>
        private static void WaitForLastRequest(ApiStandIn api, string request) =>
            Repo.WaitUntil(() => api.Requests.Last(r => r.Split(' ')[0] == request.Split(' ')[0]) == request, request);

        [Fact]
        public async Task UserSyncUploadsAllThenHidesTheDeletedAndUploadsOnlyTheChanged()
        {
            var (gone, kept) = ($"gone{Suffix}", $"kept{Suffix}");
            Repo.Dc($"user create {gone} Pass-word-1");
            Repo.Dc($"user create {kept} Pass-word-1");
            using var api = new ApiStandIn(5081);
            var client = new APIClientFlurl(api.Url);

            await ADUpdater.Update(client, Repo.DcSettings());
            foreach (var name in new[] { "Administrator", "Guest", "krbtgt", gone, kept })
                Assert.NotNull(api.Find("users", name));

            Thread.Sleep(1100); // whenChanged counts whole seconds
            Repo.Dc($"user delete {gone}");
            Repo.Dc($"user rename {kept} --surname=After");
            await ADUpdater.Update(client, Repo.DcSettings());
            Assert.True((bool)api.Find("users", gone)["hidden"]);
            Assert.Equal("After", (string)api.Find("users", kept)["last_name"]);
            // After the first sync only one user is gone and one changed, so the second sync must
            // send exactly one guid to hide and one user to upload.
            WaitForLastRequest(api, "users_hide 1");
            WaitForLastRequest(api, "users_upload_changes 1");
            // Hiding applies only to users missing from AD, so untouched users stay visible.
            Assert.False((bool)api.Find("users", "Administrator")["hidden"]);
            Repo.Dc($"user delete {kept}");
        }

        [Fact]
        public async Task GroupSyncUploadsMembersThenHidesTheDeletedAndUploadsOnlyTheChanged()
        {
            var (gone, kept, member) = ($"gg{Suffix}", $"gk{Suffix}", $"gm{Suffix}");
            Repo.Dc($"user create {member} Pass-word-1");
            Repo.Dc($"group add {gone}");
            Repo.Dc($"group add {kept}");
            Repo.Dc($"group addmembers {kept} {member}");
            using var api = new ApiStandIn(5081);
            var client = new APIClientFlurl(api.Url);

            await ADUpdater.Update(client, Repo.DcSettings());
            // Members are uploaded as distinguished names.
            Assert.Equal($"CN={member},CN=Users,DC=corp,DC=local", (string)api.Find("groups", kept)["member"][0]);
            Assert.NotNull(api.Find("groups", gone));
            Assert.NotNull(api.Find("groups", "Domain Admins"));

            Thread.Sleep(1100);
            Repo.Dc($"group delete {gone}");
            Repo.Dc($"group removemembers {kept} {member}");
            await ADUpdater.Update(client, Repo.DcSettings());
            Assert.True((bool)api.Find("groups", gone)["hidden"]);
            // With its last member removed, the group is uploaded without a member attribute.
            Assert.Null(api.Find("groups", kept)["member"]);
            WaitForLastRequest(api, "groups_hide 1");
            WaitForLastRequest(api, "groups_upload_changes 1");
            Repo.Dc($"group delete {kept}");
            Repo.Dc($"user delete {member}");
        }

        [Fact]
        public async Task WrongPasswordFindsNoDomainAndNothingReachesTheApi()
        {
            var dc = Repo.DcSettings();
            Assert.Equal("corp.local", ADUpdater.GetDomainName("127.0.0.1:389", dc["path"], dc["user"], dc["password"]));
            // A failed bind gives null rather than an exception.
            Assert.Null(ADUpdater.GetDomainName("127.0.0.1:389", dc["path"], dc["user"], "wrong"));

            using var api = new ApiStandIn(5081);
            await ADUpdater.Update(new APIClientFlurl(api.Url), Repo.DcSettings("wrong"));
            // Gives any stray request time to reach the log before asserting there was none.
            Thread.Sleep(1000);
            Assert.Empty(api.Requests);
        }

        [Fact]
        public async Task UnparsableMaxdateUploadsNothing()
        {
            var api = new UnparsableMaxdateApi();
            await ADUpdater.Update(api, Repo.DcSettings());
            // An unparsable maxdate stops each kind after its first call, so no hide or upload
            // follows.
            Assert.Equal(new[] { "users_maxdate", "groups_maxdate" }, api.Actions);
        }

        [Fact]
        public async Task ExecutePagedCallsInPagesOfTheGivenSize()
        {
            var sizes = new List<int>();
            await Enumerable.Range(0, 1100).ToList().ExecutePaged(512, page =>
            {
                sizes.Add(page.Count);
                return Task.CompletedTask;
            });
            // 1100 items in pages of 512: 512 + 512 + 76, the last page holding the remainder.
            Assert.Equal(new[] { 512, 512, 76 }, sizes);
        }

        private class UnparsableMaxdateApi : IAPIClient
        {
            public readonly List<string> Actions = new List<string>();

            public string URL => null;

            public Task<ApiResult> Call(object request)
            {
                var action = (string)request.GetType().GetProperty("action").GetValue(request);
                lock (Actions)
                    Actions.Add(action);
                // Any other action gets an empty list, so only the maxdate answer is unparsable.
                return Task.FromResult(new ApiResult { Success = true, Result = action.EndsWith("maxdate") ? "yesterday" : "[]" });
            }
        }
    }
}
