/*
 * Runs one pass of the sync and then exits: the two database preparation steps, then the catalog
 * pull, then eleven uploads, one kind of record each.
 */
using System.Threading.Tasks;
using RxSolutionSyncApp.APISyncTasks;

namespace RxSolutionSyncApp
{
    class Program
    {
        /// <summary>
        /// Runs one round: prepares the database, pulls the catalog, then uploads each kind of record.
        /// </summary>
        static async Task Main(string[] args)
        {
            // Each step is awaited before the next starts, so steps never overlap, and an
            // exception from any step ends Main and skips all later ones.
            await new NpcBatchFile().checkProcedureExits();
            await new StockBatchFile().checkStockTableExits();
            await new NPCSyncTool().syncCatalog();
            await new SyncStock().SyncStockStatus();
            await new SyncPharmacyStock().Syncpharmacystock();
            await new SyncStockAdjustment().SyncAdjustment();
            await new SyncStockDispensed().Syncstockdispense();
            await new SyncStockIssue().Syncstockissued();
            await new SyncStockRequisition().Syncstockrequested();
            await new SyncStockReturn().Syncstockreturned();
            await new SyncFacilityOrder().Syncfacilityorder();
            await new SyncGoodsReceived().Syncgoodsreceived();
            await new SyncInternetStatus().Syncinternetstatus();
            await new SyncPatientVisit().Syncpatientvisits();
        }
    }
}
