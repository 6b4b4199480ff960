/*
 * Checks the database setup jobs against the test's SQLite file. checkProcedureExits must create
 * the CatalogTableType table type and three procedures once and only log on a second run,
 * checkStockTableExits must call GetStockBalancesBetweenTwoDates for the current month before the
 * two interface procedures, and NewRecordsCheck must count and delete by sync_status. Calls lists
 * what SqlServerStub recorded, in call order.
 */
using RxSolutionSyncApp.APISyncTasks;
using RxSolutionSyncApp.GenericTasks;
using Xunit;

namespace RxSolutionSyncApp.Tests
{
    public class DatabaseTests : Harness
    {
        [Fact]
        public async Task CheckProcedureExitsCreatesTheTableTypeAndTheProcedures()
        {
            await new NpcBatchFile().checkProcedureExits();

            // Procedures appear in sysobjects with type 'P', and ORDER BY name fixes the order
            // compared against.
            Assert.Equal(new[] { "CreateInterfaceTables", "RXTriggerProcedure", "UpdateProductPackSize" },
                Sql("SELECT name FROM sysobjects WHERE type = 'P' ORDER BY name").Select(r => r[0]));
            Assert.Single(Sql("SELECT * FROM sys.types WHERE is_table_type = 1 AND name = 'CatalogTableType'"));
            Assert.Contains("TAB-01: Local Table settings updated", Log());
        }

        [Fact]
        public async Task ASecondCheckProcedureExitsOnlyLogsAlreadyExists()
        {
            await new NpcBatchFile().checkProcedureExits();
            // The log's length after the first run marks where the second run's lines begin.
            int firstRun = Log().Length;
            await new NpcBatchFile().checkProcedureExits();

            // One line for the table type, then one for each procedure, in that order.
            Assert.Equal(new[] { "TAB-01: Local Table settings already exists", "PROC-01: Local database service already exists",
                "PROC-02: Local database service already exists", "PROC-03: Local database service already exists" },
                Log().Substring(firstRun).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
            // Three objects are still there, so nothing was created twice; SQLite returns the
            // count as Int64, hence 3L.
            Assert.Equal(3L, Sql("SELECT COUNT(*) FROM sysobjects")[0][0]);
        }

        [Fact]
        public async Task CheckStockTableExitsRunsTheMonthsBalancesThenTheInterfaceProcedures()
        {
            await new NpcBatchFile().checkProcedureExits();
            // Registering the procedure in sysobjects lets its call go through; the last test
            // shows the call failing without this row.
            Sql("INSERT INTO sysobjects (name, type) VALUES ('GetStockBalancesBetweenTwoDates', 'P')");

            await new StockBatchFile().checkStockTableExits();

            Assert.Equal(MonthsBalances().Concat(new[] { "CreateInterfaceTables", "RXTriggerProcedure" }), Calls());
            Assert.Contains("INFO: AMC Data Calculated successfully", Log());

            // West of UTC the balances still run from the first to the last day of the month.
            Sql("DELETE FROM rpc_calls");
            // The old TZ value is kept so the finally block can restore it, or remove it again if
            // it was unset.
            string zone = Environment.GetEnvironmentVariable("TZ");
            try
            {
                SetTimeZone("America/New_York");
                await new StockBatchFile().checkStockTableExits();
                // Only the first four entries, the balance call and its three parameters, are
                // compared.
                Assert.Equal(MonthsBalances(), Calls().Take(4));
            }
            finally
            {
                SetTimeZone(zone);
            }
        }

        static string[] MonthsBalances()
        {
            // The last day is the first of the next month minus one day, for example day 30 in a
            // 30-day month.
            var firstDay = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            return new[] { "GetStockBalancesBetweenTwoDates", "GetStockBalancesBetweenTwoDates @DateFrom=" + firstDay.ToString("yyyy-MM-dd"),
                "GetStockBalancesBetweenTwoDates @DateTo=" + firstDay.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd"), "GetStockBalancesBetweenTwoDates @EDL=0" };
        }

        static void SetTimeZone(string zone)
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            // TimeZoneInfo caches the local zone, so the cache is cleared for the new TZ to take
            // effect in this process.
            TimeZoneInfo.ClearCachedData();
        }

        [Fact]
        public async Task AMissingProcedureIsLoggedAndTheStepsAfterItStillRun()
        {
            await new NpcBatchFile().checkProcedureExits();

            // No sysobjects row is added here, so the balance procedure is unknown.
            await new StockBatchFile().checkStockTableExits();

            Assert.Contains("ERROR: Could not find stored procedure 'GetStockBalancesBetweenTwoDates'.", Log());
            // The error on the balance call must not stop the two interface procedures from
            // running afterwards.
            Assert.Equal(new[] { "CreateInterfaceTables", "RXTriggerProcedure" }, Calls());
        }

        [Fact]
        public void NewRecordsCheckCountsOnlyUnsentRowsAndDeletesOnlySentOnes()
        {
            CreateInterfaceTables();
            // A and C are unsent with sync_status 0, and B is sent with 1.
            Sql("INSERT INTO intf_store_stock (intf_product_code, sync_status) VALUES ('A', 0), ('B', 1), ('C', 0)");
            var check = new NewRecordsCheck();

            Assert.Equal(2, check.NewStockCount());
            check.deleteRecord("[intf_store_stock]");

            // Only B, the sent row, is deleted.
            Assert.Equal(new object[] { "A", "C" }, Sql("SELECT intf_product_code FROM intf_store_stock ORDER BY 1").Select(r => r[0]));
        }
    }
}
