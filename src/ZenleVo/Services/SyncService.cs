/*
 * Keeps a local SQLite copy of orders, products and customers fetched from an HTTP JSON API, and
 * tracks whether that API can be reached. Building the service creates the folder, the database
 * file and four tables. A caller must then supply a cookie header through UpdateCookies; without
 * one, both sync entry points return false. Each sync probes the server with a HEAD request, pulls
 * each list in turn and upserts rows by id, with one transaction per table. It then stores the UTC
 * time in sync_metadata and raises SyncCompleted. Any failure shows up only as a false return, and
 * tables already committed stay written.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZenleVo.Services
{
    /// <summary>
    /// Holds one HttpClient and one connection string for its whole lifetime; each database step
    /// opens and disposes its own SQLiteConnection rather than sharing an open one.
    /// </summary>
    public class SyncService
    {
        private readonly string _appDataFolder;
        private readonly string _dbFilePath;
        private readonly string _connectionString;
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Starts as true, so the first failed probe raises ConnectionStatusChanged with false,
        /// while a first successful probe raises nothing.
        /// </summary>
        private bool _isOnline = true;
        public bool IsOnline => _isOnline;

        /// <summary>
        /// Raised by CheckConnectionAsync only when the reachability result differs from the
        /// previous one, carrying the new value.
        /// </summary>
        public event EventHandler<bool>? ConnectionStatusChanged;
        /// <summary>
        /// Raised only after every step of a sync has finished writing, including the last-sync
        /// timestamp.
        /// </summary>
        public event EventHandler? SyncCompleted;

        /// <summary>
        /// Kept alongside the header so that the sync methods can refuse to run while no cookie has
        /// been set.
        /// </summary>
        private string _cookieHeader = string.Empty;

        /// <summary>
        /// The sync methods request paths that begin with a slash, so they resolve against the host
        /// root; a path segment in baseAddress, as in a base of host/app/, is dropped, giving
        /// host/api/orders.
        /// </summary>
        public SyncService(string baseAddress = "https://panel.example/")
        {
            // The database lives in the per-user local application data folder, under a ZenleVo
            // subfolder.
            _appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenleVo");
            _dbFilePath = Path.Combine(_appDataFolder, "local_store.db");
            _connectionString = $"Data Source={_dbFilePath};Version=3;";

            // A 15-second timeout bounds both the HEAD probe and each GET; when it expires the
            // call throws, which the callers treat as offline or as a failed sync.
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(baseAddress),
                Timeout = TimeSpan.FromSeconds(15)
            };

            // Runs synchronously in the constructor, so any file or SQLite error here makes
            // construction itself throw.
            EnsureDatabaseInitialized();
        }

        /// <summary>
        /// Every statement uses IF NOT EXISTS, so running this on an existing database changes
        /// nothing; an existing table keeps its old columns, and adding a column below does not
        /// alter a database already on disk.
        /// </summary>
        private void EnsureDatabaseInitialized()
        {
            if (!Directory.Exists(_appDataFolder))
            {
                Directory.CreateDirectory(_appDataFolder);
            }

            if (!File.Exists(_dbFilePath))
            {
                // Creates an empty file; the tables are added next over a normal connection.
                SQLiteConnection.CreateFile(_dbFilePath);
            }

            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                string createOrders = @"
                    CREATE TABLE IF NOT EXISTS orders (
                        id INTEGER PRIMARY KEY,
                        customer_name TEXT,
                        customer_phone TEXT,
                        total_amount REAL,
                        payment_type TEXT,
                        order_note TEXT,
                        address TEXT,
                        status TEXT,
                        created_at TEXT,
                        items_json TEXT
                    );";
                using (var cmd = new SQLiteCommand(createOrders, conn))
                {
                    cmd.ExecuteNonQuery();
                }

                string createProducts = @"
                    CREATE TABLE IF NOT EXISTS products (
                        id INTEGER PRIMARY KEY,
                        product_name TEXT,
                        price REAL,
                        category_name TEXT,
                        is_available INTEGER
                    );";
                using (var cmd = new SQLiteCommand(createProducts, conn))
                {
                    cmd.ExecuteNonQuery();
                }

                string createCustomers = @"
                    CREATE TABLE IF NOT EXISTS customers (
                        id INTEGER PRIMARY KEY,
                        name TEXT,
                        phone TEXT,
                        address TEXT
                    );";
                using (var cmd = new SQLiteCommand(createCustomers, conn))
                {
                    cmd.ExecuteNonQuery();
                }

                // Key-value store whose primary key lets INSERT OR REPLACE keep exactly one row
                // per key, such as last_sync.
                string createMetadata = @"
                    CREATE TABLE IF NOT EXISTS sync_metadata (
                        key TEXT PRIMARY KEY,
                        value TEXT
                    );";
                using (var cmd = new SQLiteCommand(createMetadata, conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// An empty or null header clears the cookie, and both sync methods then return false until
        /// a new one is set.
        /// </summary>
        public void UpdateCookies(string cookieHeader)
        {
            _cookieHeader = cookieHeader;
            // Removed first because Add would append a second Cookie value rather than replace the
            // old one.
            _httpClient.DefaultRequestHeaders.Remove("Cookie");
            if (!string.IsNullOrEmpty(cookieHeader))
            {
                _httpClient.DefaultRequestHeaders.Add("Cookie", cookieHeader);
            }
        }

        /// <summary>
        /// Sends HEAD to the server root. Any non-success status counts as offline, and so does any
        /// exception, such as a timeout or DNS failure. Returns the new state after raising the
        /// change event if needed.
        /// </summary>
        public async Task<bool> CheckConnectionAsync()
        {
            bool previousState = _isOnline;
            try
            {
                // ResponseHeadersRead returns as soon as headers arrive, so only the status code
                // is awaited and no body is read.
                using (var request = new HttpRequestMessage(HttpMethod.Head, "/"))
                using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                {
                    _isOnline = response.IsSuccessStatusCode;
                }
            }
            catch
            {
                _isOnline = false;
            }

            if (_isOnline != previousState)
            {
                ConnectionStatusChanged?.Invoke(this, _isOnline);
            }

            return _isOnline;
        }

        /// <summary>
        /// Runs the probe even when no cookie is set, so a missing cookie still sends one HEAD
        /// request before returning false.
        /// </summary>
        public async Task<bool> PerformFullSyncAsync()
        {
            if (!await CheckConnectionAsync() || string.IsNullOrEmpty(_cookieHeader))
            {
                return false;
            }

            try
            {
                // Order matters only for what survives a failure: each table commits before the
                // next starts, so if products throw, orders stay updated and no timestamp is
                // written.
                await SyncOrdersAsync();
                await SyncProductsAsync();
                await SyncCustomersAsync();
                UpdateLastSyncTime();
                // The handler runs inside the try, so an exception thrown by a subscriber makes
                // this return false even though all data was saved.
                SyncCompleted?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Requests the same order and product endpoints as the full sync, with no last-sync value
        /// sent, and leaves the customers table untouched.
        /// </summary>
        public async Task<bool> PerformDeltaSyncAsync()
        {
            if (!await CheckConnectionAsync() || string.IsNullOrEmpty(_cookieHeader))
            {
                return false;
            }

            try
            {
                await SyncOrdersAsync();
                await SyncProductsAsync();
                UpdateLastSyncTime();
                SyncCompleted?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Stores the time in round-trip ISO 8601 form with a trailing Z. Replacing the single
        /// last_sync row means only the most recent success is kept.
        /// </summary>
        private void UpdateLastSyncTime()
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("INSERT OR REPLACE INTO sync_metadata (key, value) VALUES ('last_sync', @val);", conn))
                {
                    cmd.Parameters.AddWithValue("@val", DateTime.UtcNow.ToString("o"));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Fetches all orders and upserts each one by id; rows absent from the response are never
        /// deleted locally. A non-success status throws from EnsureSuccessStatusCode, so the body
        /// is read only on success.
        /// </summary>
        private async Task SyncOrdersAsync()
        {
            var response = await _httpClient.GetAsync("/api/orders");
            response.EnsureSuccessStatusCode();
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                using (var doc = JsonDocument.Parse(json))
                {
                    JsonElement root = doc.RootElement;
                    JsonElement orders;
                    // Accepts either a bare array or an object wrapping it in data. A root that is
                    // neither array nor object makes TryGetProperty throw, which the sync callers
                    // turn into false.
                    if (root.ValueKind == JsonValueKind.Array)
                        orders = root;
                    else if (!root.TryGetProperty("data", out orders))
                        orders = root;

                    // An object without a data array leaves this false, so nothing is written and
                    // the method returns normally.
                    if (orders.ValueKind == JsonValueKind.Array)
                    {
                        using (var conn = new SQLiteConnection(_connectionString))
                        {
                            conn.Open();
                            // If any element throws before Commit, disposing the uncommitted
                            // transaction rolls back every row written for this table in this run.
                            using (var transaction = conn.BeginTransaction())
                            {
                                foreach (var el in orders.EnumerateArray())
                                {
                                    // Missing id, totalAmount, paymentType, status or createdAt
                                    // throws KeyNotFoundException, and a non-string value in a
                                    // GetString field throws InvalidOperationException; either
                                    // aborts the whole table.
                                    int id = el.GetProperty("id").GetInt32();
                                    string custName = el.TryGetProperty("customer", out var cust) && cust.ValueKind == JsonValueKind.Object && cust.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                                    // When customer is missing, TryGetProperty leaves cust as a
                                    // default element of kind Undefined, so this check fails and
                                    // the phone becomes empty instead of throwing.
                                    string custPhone = cust.ValueKind == JsonValueKind.Object && cust.TryGetProperty("phone", out var ph) ? ph.GetString() ?? "" : "";
                                    // Taking the raw text and trimming quotes accepts both a JSON
                                    // number and a quoted string: 12.50 and "12.50" both become
                                    // 12.5, parsed with a dot under the invariant culture.
                                    double total = Convert.ToDouble(el.GetProperty("totalAmount").GetRawText().Trim('"'), CultureInfo.InvariantCulture);
                                    string pay = el.GetProperty("paymentType").GetString() ?? "";
                                    string note = el.TryGetProperty("orderNote", out var no) ? no.GetString() ?? "" : "";
                                    string addr = el.TryGetProperty("address", out var ad) ? ad.GetString() ?? "" : "";
                                    string status = el.GetProperty("status").GetString() ?? "";
                                    // Kept as the server's text; no date parsing happens here, so
                                    // local sorting depends on the server's format.
                                    string created = el.GetProperty("createdAt").GetString() ?? "";
                                    
                                    string itemsRaw = string.Empty;
                                    // The items value is stored verbatim as JSON text, whatever
                                    // its shape, and an empty string marks its absence.
                                    if (el.TryGetProperty("items", out var itemsEl))
                                    {
                                        itemsRaw = itemsEl.GetRawText();
                                    }

                                    // INSERT OR REPLACE on the id primary key overwrites the whole
                                    // row, so any local change to a synced order is lost on the
                                    // next sync.
                                    using (var cmd = new SQLiteCommand(@"
                            INSERT OR REPLACE INTO orders (id, customer_name, customer_phone, total_amount, payment_type, order_note, address, status, created_at, items_json)
                            VALUES (@id, @name, @phone, @amount, @pay, @note, @addr, @status, @created, @items);", conn, transaction))
                                    {
                                        cmd.Parameters.AddWithValue("@id", id);
                                        cmd.Parameters.AddWithValue("@name", custName);
                                        cmd.Parameters.AddWithValue("@phone", custPhone);
                                        cmd.Parameters.AddWithValue("@amount", total);
                                        cmd.Parameters.AddWithValue("@pay", pay);
                                        cmd.Parameters.AddWithValue("@note", note);
                                        cmd.Parameters.AddWithValue("@addr", addr);
                                        cmd.Parameters.AddWithValue("@status", status);
                                        cmd.Parameters.AddWithValue("@created", created);
                                        cmd.Parameters.AddWithValue("@items", itemsRaw);
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                                transaction.Commit();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same flow as SyncOrdersAsync for the menu product list: unwrap, check for an
        /// array, upsert by id in one transaction.
        /// </summary>
        private async Task SyncProductsAsync()
        {
            var response = await _httpClient.GetAsync("/api/menu/products");
            response.EnsureSuccessStatusCode();
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                using (var doc = JsonDocument.Parse(json))
                {
                    JsonElement root = doc.RootElement;
                    JsonElement products;
                    if (root.ValueKind == JsonValueKind.Array)
                        products = root;
                    else if (!root.TryGetProperty("data", out products))
                        products = root;

                    if (products.ValueKind == JsonValueKind.Array)
                    {
                        using (var conn = new SQLiteConnection(_connectionString))
                        {
                            conn.Open();
                            using (var transaction = conn.BeginTransaction())
                            {
                                foreach (var el in products.EnumerateArray())
                                {
                                    // id, name and price are required; if any is missing, the
                                    // exception rolls back the whole product batch.
                                    int id = el.GetProperty("id").GetInt32();
                                    string name = el.GetProperty("name").GetString() ?? "";
                                    // As with totalAmount, both 9.5 and "9.5" parse to 9.5.
                                    double price = Convert.ToDouble(el.GetProperty("price").GetRawText().Trim('"'), CultureInfo.InvariantCulture);
                                    string cat = el.TryGetProperty("category", out var catEl) && catEl.ValueKind == JsonValueKind.Object && catEl.TryGetProperty("name", out var cn) ? cn.GetString() ?? "" : "";
                                    // Only a literal JSON true gives 1. False, a missing property,
                                    // or a non-boolean such as 1 or "true" all store 0.
                                    int avail = el.TryGetProperty("isAvailable", out var a) && a.ValueKind == JsonValueKind.True ? 1 : 0;

                                    using (var cmd = new SQLiteCommand(@"
                            INSERT OR REPLACE INTO products (id, product_name, price, category_name, is_available)
                            VALUES (@id, @name, @price, @cat, @avail);", conn, transaction))
                                    {
                                        cmd.Parameters.AddWithValue("@id", id);
                                        cmd.Parameters.AddWithValue("@name", name);
                                        cmd.Parameters.AddWithValue("@price", price);
                                        cmd.Parameters.AddWithValue("@cat", cat);
                                        cmd.Parameters.AddWithValue("@avail", avail);
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                                transaction.Commit();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as the other two sync methods. Only PerformFullSyncAsync calls it.
        /// </summary>
        private async Task SyncCustomersAsync()
        {
            var response = await _httpClient.GetAsync("/api/customers");
            response.EnsureSuccessStatusCode();
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                using (var doc = JsonDocument.Parse(json))
                {
                    JsonElement root = doc.RootElement;
                    JsonElement customers;
                    if (root.ValueKind == JsonValueKind.Array)
                        customers = root;
                    else if (!root.TryGetProperty("data", out customers))
                        customers = root;

                    if (customers.ValueKind == JsonValueKind.Array)
                    {
                        using (var conn = new SQLiteConnection(_connectionString))
                        {
                            conn.Open();
                            using (var transaction = conn.BeginTransaction())
                            {
                                foreach (var el in customers.EnumerateArray())
                                {
                                    // id and name are required; phone and address fall back to
                                    // empty strings when missing or null.
                                    int id = el.GetProperty("id").GetInt32();
                                    string name = el.GetProperty("name").GetString() ?? "";
                                    string phone = el.TryGetProperty("phone", out var ph) ? ph.GetString() ?? "" : "";
                                    string addr = el.TryGetProperty("address", out var ad) ? ad.GetString() ?? "" : "";

                                    using (var cmd = new SQLiteCommand(@"
                            INSERT OR REPLACE INTO customers (id, name, phone, address)
                            VALUES (@id, @name, @phone, @address);", conn, transaction))
                                    {
                                        cmd.Parameters.AddWithValue("@id", id);
                                        cmd.Parameters.AddWithValue("@name", name);
                                        cmd.Parameters.AddWithValue("@phone", phone);
                                        cmd.Parameters.AddWithValue("@address", addr);
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                                // Commits all customers at once; until this point none of this
                                // run's rows are visible to other connections.
                                transaction.Commit();
                            }
                        }
                    }
                }
            }
        }
    }
}
