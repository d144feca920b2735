/*
 * Runs SyncService against PanelApiStub, which serves three JSON fixtures, then reads the SQLite
 * file the service wrote to check what was stored. XDG_DATA_HOME points under the test's own temp
 * root, where Rows expects ZenleVo/local_store.db. Dispose stops the stub and clears the SQLite
 * connection pools before deleting the root, so no pooled connection keeps the database open.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using ZenleVo.Services;
using ZenleVo.Stubs;

namespace ZenleVo.Tests
{
    public sealed class SyncServiceTests : IDisposable
    {
        /// <summary>
        /// Orders come wrapped in a data object, while products and customers are bare arrays.
        /// Order 2 lacks customer, items, note and address, and gives its total as the string
        /// "125.50", which is expected back as 125.5.
        /// </summary>
        private const string Orders = @"{""data"": [
            {""id"": 1, ""customer"": {""name"": ""Ayşe Yılmaz"", ""phone"": ""05321234567""}, ""items"": [{""productId"": 7, ""qty"": 2}],
             ""totalAmount"": 240.5, ""paymentType"": ""cash"", ""orderNote"": ""acısız"", ""address"": ""Kadıköy"", ""status"": ""new"", ""createdAt"": ""2026-12-10T12:00:00Z""},
            {""id"": 2, ""totalAmount"": ""125.50"", ""paymentType"": ""card"", ""status"": ""done"", ""createdAt"": ""2026-12-10T12:05:00Z""}]}";
        /// <summary>
        /// The string price "30", the null category and isAvailable true/false are expected back as
        /// 30, empty, and 1/0.
        /// </summary>
        private const string Products = @"[
            {""id"": 7, ""name"": ""Lahmacun"", ""price"": 120.25, ""category"": {""name"": ""Pide""}, ""isAvailable"": true},
            {""id"": 8, ""name"": ""Ayran"", ""price"": ""30"", ""category"": null, ""isAvailable"": false}]";
        private const string Customers = @"[
            {""id"": 3, ""name"": ""Ayşe Yılmaz"", ""phone"": ""05321234567"", ""address"": ""Kadıköy""},
            {""id"": 4, ""name"": ""Mehmet Kaya""}]";

        private readonly string _root = Path.Combine(Path.GetTempPath(), "zenlevo-sync-" + Guid.NewGuid().ToString("N"));
        private readonly PanelApiStub _panel;
        private readonly SyncService _sync;

        public SyncServiceTests()
        {
            var served = Directory.CreateDirectory(Path.Combine(_root, "served")).FullName;
            File.WriteAllText(Path.Combine(served, "orders.json"), Orders);
            File.WriteAllText(Path.Combine(served, "products.json"), Products);
            File.WriteAllText(Path.Combine(served, "customers.json"), Customers);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_root, "data")).FullName);
            _panel = new PanelApiStub(served);
            _sync = new SyncService(_panel.Address);
        }

        public void Dispose()
        {
            _panel.Dispose();
            SQLiteConnection.ClearAllPools();
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Opens a new connection on each call and joins each row's values with '|'. DBNull prints
        /// as empty, and numbers use the current culture, so expected values such as 240.5 assume a
        /// '.' decimal separator.
        /// </summary>
        private List<string> Rows(string sql)
        {
            var rows = new List<string>();
            using var conn = new SQLiteConnection($"Data Source={Path.Combine(_root, "data", "ZenleVo", "local_store.db")};Version=3;");
            conn.Open();
            using var reader = new SQLiteCommand(sql, conn).ExecuteReader();
            while (reader.Read())
            {
                var fields = new object[reader.FieldCount];
                reader.GetValues(fields);
                rows.Add(string.Join("|", fields));
            }
            return rows;
        }

        [Fact]
        public async Task FullSyncStoresOrdersProductsAndCustomers()
        {
            bool completed = false;
            _sync.SyncCompleted += (_, _) => completed = true;
            // The stub answers 401 to list requests that have no Cookie header.
            _sync.UpdateCookies("session=abc");

            Assert.True(await _sync.PerformFullSyncAsync());
            Assert.True(completed);
            // Items are expected as the fixture's raw JSON text with its spacing kept; the missing
            // fields of order 2 become empty.
            Assert.Equal(new[]
            {
                "1|Ayşe Yılmaz|05321234567|240.5|cash|acısız|Kadıköy|new|2026-12-10T12:00:00Z|[{\"productId\": 7, \"qty\": 2}]",
                "2|||125.5|card|||done|2026-12-10T12:05:00Z|",
            }, Rows("SELECT * FROM orders ORDER BY id"));
            Assert.Equal(new[] { "7|Lahmacun|120.25|Pide|1", "8|Ayran|30||0" }, Rows("SELECT * FROM products ORDER BY id"));
            Assert.Equal(new[] { "3|Ayşe Yılmaz|05321234567|Kadıköy", "4|Mehmet Kaya||" }, Rows("SELECT * FROM customers ORDER BY id"));
            Assert.Single(Rows("SELECT value FROM sync_metadata WHERE key = 'last_sync'"));
        }

        [Fact]
        public async Task DeltaSyncLeavesCustomersAlone()
        {
            // Customers stays empty after a delta sync, yet its table must exist, since querying
            // it must not throw.
            _sync.UpdateCookies("session=abc");

            Assert.True(await _sync.PerformDeltaSyncAsync());
            Assert.Equal(2, Rows("SELECT id FROM orders").Count);
            Assert.Equal(2, Rows("SELECT id FROM products").Count);
            Assert.Empty(Rows("SELECT id FROM customers"));
        }

        [Fact]
        public async Task SyncFailsWhenTheServerRefusesAList()
        {
            bool completed = false;
            _sync.SyncCompleted += (_, _) => completed = true;
            _sync.UpdateCookies("session=abc");
            // The stub now answers 404 for customers, so no last_sync row may be written and
            // SyncCompleted must not fire.
            File.Delete(Path.Combine(_root, "served", "customers.json"));

            Assert.False(await _sync.PerformFullSyncAsync());
            Assert.False(completed);
            Assert.Empty(Rows("SELECT value FROM sync_metadata"));
        }

        [Fact]
        public async Task SyncFailsWithoutCookieOrConnection()
        {
            var changes = new List<bool>();
            _sync.ConnectionStatusChanged += (_, online) => changes.Add(online);

            Assert.False(await _sync.PerformFullSyncAsync());
            Assert.Empty(Rows("SELECT id FROM orders"));

            _sync.UpdateCookies("session=abc");
            // Stop closes the listener, and Start later reopens it on the same port, so the
            // service's stored address stays valid.
            _panel.Stop();
            Assert.False(await _sync.PerformFullSyncAsync());
            Assert.Empty(Rows("SELECT id FROM orders"));
            // Across both failed syncs, only one change, to offline, is raised.
            Assert.Equal(new[] { false }, changes);

            _panel.Start();
            Assert.True(await _sync.PerformDeltaSyncAsync());
            // Recovery raises online exactly once.
            Assert.Equal(new[] { false, true }, changes);
        }
    }
}
