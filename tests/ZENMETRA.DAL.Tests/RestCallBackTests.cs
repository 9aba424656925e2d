/*
 * Exercises the REST callback path of the dependency cache by pointing a SettingsProvider at REST
 * settings, starting its listener, and driving GenericDependencyHelper's static entry points such
 * as ChangeOccured, Ping, Subscribe and Unsubscribe. Each test then checks what reaches the
 * provider's events. Events go into one shared concurrent queue, and the constructor captures the
 * latest subscribed callback through the static AfterSubscription hook, so tests can read
 * _subscribed right after Start. Dispose clears every static hook and unsubscribes everything, so
 * one test's handlers and subscriptions do not carry into the next. Asynchronous delivery is
 * awaited with TestDatabase.WaitFor, and the last test serves a local HttpListener to check
 * GetTables.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZENMETRA.DAL.Dependency;
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Enums;
using ZENMETRA.DAL.Dependency.Helper;
using Xunit;

namespace ZENMETRA.DAL.Tests
{
    /// <summary>
    /// The REST callback engine fed by GenericDependencyHelper. The helper's hooks are static, so
    /// these tests stay in one class and run one after another.
    /// </summary>
    public class RestCallBackTests : IDisposable
    {
        /// <summary>
        /// Every notification the provider raises, in arrival order. It is a concurrent queue
        /// because handlers may run on other threads, and tests read its Count and its Last entry.
        /// </summary>
        private readonly ConcurrentQueue<Tuple<DependencyNotificationInfo, NDepChangeItemPkList>> _events = new ConcurrentQueue<Tuple<DependencyNotificationInfo, NDepChangeItemPkList>>();
        /// <summary>
        /// Set by the AfterSubscription hook, so restarting a listener replaces it with the newly
        /// subscribed callback.
        /// </summary>
        private IGenericDependencyCallBack _subscribed;

        public RestCallBackTests()
        {
            // Installed in the constructor because xUnit builds a new instance for each test, and
            // Dispose removes it again.
            GenericDependencyHelper.AfterSubscription = callBack => _subscribed = callBack;
        }

        public void Dispose()
        {
            GenericDependencyHelper.AfterSubscription = null;
            GenericDependencyHelper.AfterUnsubscription = null;
            GenericDependencyHelper.IsAlive = null;
            GenericDependencyHelper.Login = null;
            GenericDependencyHelper.Logout = null;
            // Also drops callbacks that a test subscribed directly through Subscribe, not only
            // those from providers.
            GenericDependencyHelper.UnsubscribeAll();
        }

        /// <summary>
        /// Builds REST settings for one table with fixed subscribe and unsubscribe paths. Only the
        /// base address and the list path vary between tests.
        /// </summary>
        private static NDbDependencySettingsByRestAddr Settings(string tableName, string baseAddress = "http://127.0.0.1/", string listAddress = "api/list")
        {
            return NDbDependencySettingsHelper.DependencySettingsByRestAddr(baseAddress).ExSettings(new NDepCacheItemType(tableName), listAddress, "api/subscribe", "api/unsubscribe");
        }

        private SettingsProvider Start(NDbDependencySettings settings, string criteria = "")
        {
            var provider = new SettingsProvider(settings, criteria);
            // Attached before StartListener, so the queue sees every event raised once the
            // listener is subscribed.
            provider.OnCacheDataChangeOccured += (sender, info, items) => _events.Enqueue(Tuple.Create(info, items));
            provider.StartListener();
            return provider;
        }

        /// <summary>
        /// For example, Rows(1, 2) gives the rows (1, "n1") and (2, "n2"), while Rows() gives an
        /// empty table that still has both columns.
        /// </summary>
        private static DataTable Rows(params int[] ids)
        {
            var table = new DataTable();
            table.Columns.Add("id", typeof(int));
            table.Columns.Add("name", typeof(string));
            foreach (var id in ids)
                table.Rows.Add(id, "n" + id);
            return table;
        }

        /// <summary>
        /// Projects each changed item's id key, so tests can compare the result to an object array
        /// such as { 1, 2 }.
        /// </summary>
        private static IEnumerable<object> Ids(NDepChangeItemPkList items)
        {
            return items.Items.Select(i => i.PkColumns["id"]);
        }

        [Fact]
        public void StartListenerSubscribesAndDisposeUnsubscribes()
        {
            IGenericDependencyCallBack unsubscribed = null;
            GenericDependencyHelper.AfterUnsubscription = callBack => unsubscribed = callBack;

            // The start criteria only has to appear inside the callback's Criteria, not be equal
            // to it. SubscriberId is expected to match the provider's Id.
            var provider = Start(Settings("orders"), "id > 1");
            Assert.Equal("orders", _subscribed.EntityName);
            Assert.Contains("id > 1", _subscribed.Criteria);
            Assert.Equal(provider.Id, _subscribed.SubscriberId.ToString());
            // Subscribing the same callback again reports false, so no duplicate is added.
            Assert.False(GenericDependencyHelper.Subscribe(_subscribed));

            provider.Dispose();
            // Dispose must hand the very callback it subscribed to the unsubscription hook, and
            // after that a second Unsubscribe reports false.
            Assert.Same(_subscribed, unsubscribed);
            Assert.False(GenericDependencyHelper.Unsubscribe(_subscribed));

            // Restarting subscribes a new callback object. UnsubscribeAll then removes it, which
            // shows in Unsubscribe returning false.
            provider.StartListener();
            Assert.NotSame(unsubscribed, _subscribed);
            GenericDependencyHelper.UnsubscribeAll();
            Assert.False(GenericDependencyHelper.Unsubscribe(_subscribed));
            provider.DisposeAll();
        }

        [Fact]
        public void ChangeOccuredReachesTheProviderWithTheRows()
        {
            // This callback is subscribed straight to the helper and its handler throws. The
            // provider must still receive its events, so one subscriber's exception does not stop
            // delivery to the others.
            var failing = new GenericDbDependencyCallBack(Guid.NewGuid(), "orders", null, null);
            failing.OnChangeData += (sender, e) => throw new InvalidOperationException("a failing subscriber");
            GenericDependencyHelper.Subscribe(failing);
            var provider = Start(Settings("orders"));

            // Dispatch by entity name: Rows(1, 2) arrives as an Update with ids 1 and 2, and every
            // column, not only id, shows up in PkColumns.
            GenericDependencyHelper.ChangeOccured("orders", DependencyNotificationInfo.Update, Rows(1, 2), "by table");
            Assert.True(TestDatabase.WaitFor(() => _events.Count == 1));
            Assert.Equal(DependencyNotificationInfo.Update, _events.Last().Item1);
            Assert.Equal(new object[] { 1, 2 }, Ids(_events.Last().Item2));
            Assert.Equal("n2", _events.Last().Item2.Items[1].PkColumns["name"]);

            // Dispatch by subscriber id reaches the provider's own callback directly.
            GenericDependencyHelper.ChangeOccured(_subscribed.SubscriberId, DependencyNotificationInfo.Insert, Rows(3), null);
            Assert.True(TestDatabase.WaitFor(() => _events.Count == 2));
            Assert.Equal(DependencyNotificationInfo.Insert, _events.Last().Item1);
            Assert.Equal(new object[] { 3 }, Ids(_events.Last().Item2));

            // None of these three may raise an event: an empty row set, an entity with no
            // subscriber, and an unknown subscriber id. The count is read at once, without
            // waiting.
            GenericDependencyHelper.ChangeOccured("orders", DependencyNotificationInfo.Delete, Rows(), null);
            GenericDependencyHelper.ChangeOccured("customers", DependencyNotificationInfo.Delete, Rows(4), null);
            GenericDependencyHelper.ChangeOccured(Guid.NewGuid(), DependencyNotificationInfo.Delete, Rows(5), null);
            Assert.Equal(2, _events.Count);
            provider.DisposeAll();
        }

        [Fact]
        public void CriteriaFilterRowsAndABadCriteriaIsReported()
        {
            // With the criteria id > 1, rows 1, 2 and 3 are filtered down to 2 and 3 before the
            // event is raised.
            var provider = Start(Settings("orders"), "id > 1");
            GenericDependencyHelper.ChangeOccured("orders", DependencyNotificationInfo.Update, Rows(1, 2, 3), null);
            Assert.True(TestDatabase.WaitFor(() => _events.Count == 1));
            Assert.Equal(new object[] { 2, 3 }, Ids(_events.Last().Item2));
            provider.DisposeAll();

            var errors = new ConcurrentQueue<string>();
            // A criteria naming a column the rows lack should yield a CriteriaError notification
            // plus a command error whose message names that column. The wait checks both together.
            var bad = new SettingsProvider(Settings("orders"), "missing_column > 1");
            bad.OnCommandExecutionError += (sender, args) => errors.Enqueue(args.Message);
            bad.OnCacheDataChangeOccured += (sender, info, items) => _events.Enqueue(Tuple.Create(info, items));
            bad.StartListener();
            GenericDependencyHelper.ChangeOccured("orders", DependencyNotificationInfo.Update, Rows(1), null);
            Assert.True(TestDatabase.WaitFor(() => _events.Count == 2 && errors.Count == 1));
            Assert.Equal(DependencyNotificationInfo.CriteriaError, _events.Last().Item1);
            Assert.Contains("missing_column", errors.Single());
            bad.DisposeAll();
        }

        [Fact]
        public void IsAliveIsRaisedEveryTimerIntervalMillisecondsAndByPing()
        {
            int alive = 0;
            IGenericDependencyCallBack aliveCallBack = null;
            GenericDependencyHelper.IsAlive = callBack => { aliveCallBack = callBack; Interlocked.Increment(ref alive); };
            var settings = Settings("orders");
            // At 100 ms per tick, three IsAlive calls fit well inside WaitFor's 20 seconds.
            settings.TimerInterval = 100;

            var provider = Start(settings);
            Assert.True(TestDatabase.WaitFor(() => alive >= 3));
            Assert.Same(_subscribed, aliveCallBack);
            provider.Dispose();

            // The count is taken after Dispose, so a direct Ping must add exactly one, even though
            // this callback is no longer subscribed.
            int afterDispose = alive;
            GenericDependencyHelper.Ping(_subscribed);
            Assert.Equal(afterDispose + 1, alive);
        }

        [Fact]
        public void GetTablesCallsTheListAddressWithTheLoginHeaders()
        {
            // Port 0 lets the system pick a free port. The TCP listener is stopped at once so that
            // HttpListener can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var baseAddress = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();

            using (var server = new HttpListener())
            {
                server.Prefixes.Add(baseAddress);
                server.Start();
                // A background loop answers requests until the server is disposed. GET /api/list
                // with the expected X-Token header gets 200 and a table-to-columns map, the same
                // path without the header gets 401, and any other path gets 404, each with a
                // message body.
                Task.Run(async () =>
                {
                    while (true)
                    {
                        var context = await server.GetContextAsync();
                        var found = context.Request.Url.AbsolutePath == "/api/list" && context.Request.HttpMethod == "GET";
                        var authorized = context.Request.Headers["X-Token"] == "secret";
                        context.Response.StatusCode = found && authorized ? 200 : found ? 401 : 404;
                        var body = Encoding.UTF8.GetBytes(found && authorized ? "{\"orders\":[\"id\",\"name\"]}" : found ? "{\"message\":\"no token\"}" : "{\"message\":\"no such list\"}");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });

                int logouts = 0;
                GenericDependencyHelper.Logout = callBack => logouts++;
                // With no Login hook the request carries no token, so GetTables is expected to
                // throw with the body's message.
                Assert.Equal("no token", Assert.ThrowsAny<Exception>(() => new SettingsProvider(Settings("orders", baseAddress)).GetTables()).Message);

                // The Login hook supplies headers as name-to-values lists. With it the call
                // succeeds, and Logout then runs once.
                GenericDependencyHelper.Login = (IGenericDependencyCallBack callBack, out Dictionary<string, List<string>> headers) =>
                    headers = new Dictionary<string, List<string>> { { "X-Token", new List<string> { "secret" } } };
                var tables = new SettingsProvider(Settings("orders", baseAddress)).GetTables();
                Assert.Equal(new[] { "id", "name" }, tables["orders"]);
                Assert.Equal(1, logouts);

                // A 404 from a wrong list path also surfaces the body's message. The logout count
                // stays at 1 even though Login is still set.
                Assert.Equal("no such list", Assert.ThrowsAny<Exception>(() => new SettingsProvider(Settings("orders", baseAddress, "api/other")).GetTables()).Message);
                Assert.Equal(1, logouts);
            }
        }
    }
}
