/*
 * The static field started runs Start when the class first initialises, before any test's
 * constructor, so the servers run once per process. The servers then serve every test while each
 * constructor resets the per-test state. Tests read results back through Sql, Calls, Log, Sent and
 * LastPullDate. Because Config.Default, the app.config file, the daily log and Output are shared,
 * the assembly attribute runs the test classes one at a time.
 */
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RxSolutionSyncApp.Tests
{
    /// <summary>
    /// Starts both stand-ins once, on free ports, and points the program's settings at them. Each
    /// test gets a new database, valid gateway credentials and an empty lastpull_date.
    /// </summary>
    public abstract class Harness
    {
        /// <summary>
        /// The gateway is started with this plain token, while the program's settings hold its
        /// Base64 form, ValidToken; a token encoding other text is answered with access denied.
        /// </summary>
        public const string Token = "gateway-token";
        protected static readonly string ValidToken = Base64(Token);
        /// <summary>
        /// The process id in the folder name keeps two test runs on one machine from sharing
        /// databases or output.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "rxsync-tests-" + Environment.ProcessId);
        static readonly string Data = Path.Combine(Root, "data");
        /// <summary>
        /// GatewayStub is given this folder, and Sent reads one destination.json file per
        /// destination from it.
        /// </summary>
        protected static readonly string Output = Path.Combine(Root, "out");
        /// <summary>
        /// Counts the databases made so far; its increment gives each test a new name.
        /// </summary>
        static int databases;

        protected readonly string DatabaseFile;
        readonly long logStart;

        protected Harness()
        {
            // Gives db1, db2 and so on, so the program, through LOCAL_DATABASE, and Sql, through
            // DatabaseFile, both reach a file in Data that no other test has touched.
            string name = "db" + Interlocked.Increment(ref databases);
            Config.Default["LOCAL_DATABASE"] = name;
            Config.Default["PULL_DATE"] = "";
            DatabaseFile = Path.Combine(Data, name + ".db");
            SetAppSettings(ValidToken, "api-key", "");
            // Clearing Output lets Sent and AssertNothingSent see only this test's uploads.
            foreach (string file in Directory.GetFiles(Output)) File.Delete(file);
            // Log reads from this offset, which skips earlier tests' lines in the shared daily
            // log; a log that does not exist yet counts as empty.
            logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
        }

        static object Start()
        {
            Directory.CreateDirectory(Data);
            Directory.CreateDirectory(Output);
            string catalog = Path.Combine(Root, "catalog.json");
            // CatalogJson sorts the names ordinally, so "Generic Code" precedes "GenericName",
            // because a space sorts below any letter.
            File.WriteAllText(catalog, CatalogJson);
            // The threads get no static field of this class, which is still being initialised.
            string[] sqlArgs = { FreePort().ToString(), Data }, gatewayArgs = { Token, catalog, Output, FreePort().ToString() };
            // Background threads do not keep the test process alive once the tests finish.
            new Thread(() => SqlServerStub.Program.Main(sqlArgs)) { IsBackground = true }.Start();
            new Thread(() => GatewayStub.Program.Main(gatewayArgs)) { IsBackground = true }.Start();
            // DATABASE_SOURCE uses SQL Server's host,port form.
            Config.Default["DATABASE_SOURCE"] = "127.0.0.1," + sqlArgs[0];
            Config.Default["GATEWAY_URL"] = "http://127.0.0.1:" + gatewayArgs[3] + "/";
            // Blocks until each server accepts a TCP connection, so the first test does not start
            // before them.
            WaitFor(int.Parse(sqlArgs[0]));
            WaitFor(int.Parse(gatewayArgs[3]));
            // The value only exists so that Start can run through the initialiser of started.
            return true;
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free loopback port, and stopping the listener frees
        /// that port for a server to bind.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static void WaitFor(int port)
        {
            // Up to 100 attempts 100 ms apart, about ten seconds in all; after the last one the
            // method returns without throwing.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", port);
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// The 48 catalog fields in the order in which NPCSyncTool hands them to dbo.UpdateProductPackSize.
        /// </summary>
        public static readonly string[] CatalogOrder = { "Generic Code", "FormulationRange_Code", "pack size unit_Code", "StrengthRange_Code",
            "GenericName", "StrengthUnitName", "DispensingFormDisplay", "Route_Code", "packsizeunit_Name", "DispensingUnit_Name", "StrengthValue",
            "PackSizeValue", "DispensingValue", "DispensingForm_Name", "DispensingUnitName", "Dispensing_Value", "NMSCode", "JMSCode",
            "Refrigerated_Code", "Supplement_Code", "Injectable_Code", "LastChgDateTime", "LastChgUserName", "PackSize", "ShippingPack", "ATCcode",
            "StorageTemperature", "StorageConditions", "AdministrationUnit", "group1", "group2", "StrengthUnit_Name", "TradeName", "Cost",
            "contractCode", "Code", "itemClass", "Strength_Display", "Route_Name", "whoClass", "VenGeneralHospital_Name", "VenRegionalReferal_Name",
            "VenNationalReferal_Name", "VenHC4_Name", "VenHC3_Name", "VenHC2_Name", "levelOfCare", "Level Of Care_Name" };

        /// <summary>
        /// Static initialisers run in textual order, so this one must stay below CatalogOrder and
        /// the path fields that Start and CatalogJson read; placed above them, it would see nulls.
        /// </summary>
        static readonly object started = Start();

        /// <summary>
        /// One product whose every field holds its own name, but its change date; the fields stand in
        /// alphabetical order, not in the order that the procedure takes.
        /// </summary>
        static string CatalogJson => "[{" + string.Join(",", CatalogOrder.OrderBy(n => n, StringComparer.Ordinal)
            .Select(n => $"\"{n}\":\"" + (n == "LastChgDateTime" ? "2026-11-20T10:30:00" : n) + "\"")) + "}]";

        /// <summary>
        /// The name holds today's date, so a new file is read once the day changes.
        /// </summary>
        protected static string LogFile => Path.Combine(AppContext.BaseDirectory, "Logs", "ServiceLog_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");

        /// <summary>
        /// What the program has written to its log since the test began.
        /// </summary>
        protected string Log()
        {
            // FileShare.ReadWrite lets the file be opened while the program still holds it open
            // for writing.
            using var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Skips what was logged before this test's constructor ran.
            stream.Position = logStart;
            return new StreamReader(stream).ReadToEnd();
        }

        protected static void SetAppSettings(string token, string apiKey, string lastPull)
        {
            // Edits the config file of the running test host; each key must already exist in it,
            // since the indexer returns null for an absent key.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings["token"].Value = token;
            config.AppSettings.Settings["api_key"].Value = apiKey;
            config.AppSettings.Settings["lastpull_date"].Value = lastPull;
            config.Save(ConfigurationSaveMode.Modified);
            // RefreshSection drops ConfigurationManager's cached appSettings, so the next
            // AppSettings read sees the saved values.
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// Reads the file anew rather than the cached AppSettings, so it also sees a value the
        /// program saved itself.
        /// </summary>
        protected static string LastPullDate() =>
            ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["lastpull_date"].Value;

        /// <summary>
        /// Runs SQL on the test's SQLite database file and gives back the rows of its result.
        /// </summary>
        protected List<object[]> Sql(string sql)
        {
            // With pooling off, disposing the connection closes the file, so no handle outlives
            // the call.
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabaseFile, Pooling = false }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            // The companion file, attached as schema sys, lets queries name sys.types; for
            // data/db3.db it is data/db3.sys.db.
            command.CommandText = "ATTACH DATABASE $sys AS sys";
            command.Parameters.AddWithValue("$sys", Path.ChangeExtension(DatabaseFile, ".sys.db"));
            command.ExecuteNonQuery();
            // The caller's SQL takes no parameters, so the $sys binding is cleared before it runs.
            command.Parameters.Clear();
            command.CommandText = sql;
            // Microsoft.Data.Sqlite runs each statement of the text in turn, which lets
            // CreateInterfaceTables pass a whole script; statements with no result give an empty
            // list.
            using var reader = command.ExecuteReader();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }

        protected void CreateInterfaceTables() => Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "intf_tables.sql")));

        /// <summary>
        /// The procedure calls that the SQL Server stand-in recorded: procedure, parameter, row, value.
        /// </summary>
        protected List<string> Calls() => Sql("SELECT procedure, parameter, row_number, value FROM rpc_calls ORDER BY rowid")
            .Select(r => r[0] + (r[1] is DBNull ? "" : " " + r[1] + (r[2] is DBNull ? "" : "[" + r[2] + "]") + "=" + r[3])).ToList();

        /// <summary>
        /// Encodes the UTF-8 bytes in Base64, the form the token setting holds, so Base64(Token)
        /// equals ValidToken.
        /// </summary>
        protected static string Base64(string token) => Convert.ToBase64String(Encoding.UTF8.GetBytes(token));

        /// <summary>
        /// Each line of the file is one upload's JSON array; no file means nothing was sent to that
        /// destination.
        /// </summary>
        protected static string[] Sent(string destination)
        {
            string file = Path.Combine(Output, destination + ".json");
            return File.Exists(file) ? File.ReadAllLines(file) : Array.Empty<string>();
        }
    }
}
