/*
 * Checks the catalog pull against the SqlServerStub and GatewayStub servers that Harness starts.
 * After checkProcedureExits sets up the database objects, syncCatalog must pass the one catalog
 * product to UpdateProductPackSize and save today as lastpull_date, while an empty answer or a
 * failing procedure leaves lastpull_date as it was.
 */
using System.Text.Json;
using RxSolutionSyncApp.APISyncTasks;
using Xunit;

namespace RxSolutionSyncApp.Tests
{
    public class CatalogTests : Harness
    {
        [Fact]
        public async Task SyncCatalogHandsTheProductsToUpdateProductPackSizeAndMovesTheLastPullDate()
        {
            await new NpcBatchFile().checkProcedureExits();

            await new NPCSyncTool().syncCatalog();

            // The expected table row is CatalogOrder with each name as its own value, except the
            // change date, which the gateway sends in ISO form with a T and which must arrive as
            // yyyy-MM-dd HH:mm:ss.
            var row = CatalogOrder.Select(name => name == "LastChgDateTime" ? "2026-11-20 10:30:00" : name);
            // Calls renders a recorded parameter as procedure, name, [row] and =value, so row 1 of
            // the table parameter reads UpdateProductPackSize @Catalog_Details[1]= followed by the
            // row's JSON array.
            Assert.Equal(new[] { "UpdateProductPackSize", "UpdateProductPackSize @Catalog_Details[1]=" + JsonSerializer.Serialize(row),
                "UpdateProductPackSize @Healthfacility=" + Config.Default.LEVELOFCARE }, Calls());
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), LastPullDate());
            // The saved settings, read again as the next start reads them, keep PULL_DATE empty.
            Assert.Equal("", new Config().PULL_DATE);
        }

        [Fact]
        public async Task APullThatLoadsNothingKeepsTheLastPullDate()
        {
            // Nothing changed since the last pull: the gateway answers "[]".
            await new NpcBatchFile().checkProcedureExits();
            // A pull date far in the future leaves nothing newer for the gateway to return.
            SetAppSettings(ValidToken, "api-key", "2099-01-01");
            await new NPCSyncTool().syncCatalog();
            Assert.Contains("INFO: THERE NO NEW PRODUCT DATA TO SYNCHRONIZE", Log());
            Assert.Equal("2099-01-01", LastPullDate());
            Assert.Empty(Calls());

            // dbo.UpdateProductPackSize fails.
            Sql("DELETE FROM sysobjects WHERE name = 'UpdateProductPackSize'");
            // Removing the procedure's sysobjects row makes the call fail, and the empty
            // lastpull_date set here must stay empty.
            SetAppSettings(ValidToken, "api-key", "");
            await new NPCSyncTool().syncCatalog();
            Assert.Contains("INFO:Could not find stored procedure 'dbo.UpdateProductPackSize'.", Log());
            Assert.Equal("", LastPullDate());
        }
    }
}
