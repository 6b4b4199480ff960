/*
 * Tells, per interface table of the local database, how many rows still wait to be sent
 * (sync_status 0), and deletes the rows already sent (sync_status 1). Every count goes through
 * CountUnsent, which opens its own connection and turns a SqlException into a logged zero, so a
 * caller can't tell an unreachable database from an empty table. deleteRecord opens its own
 * connection too but lets any error reach its caller.
 */
using System;
using System.Data.SqlClient;
using RxSolutionSyncApp.config;

namespace RxSolutionSyncApp.GenericTasks
{
    /// <summary>
    /// Counts the unsent rows (sync_status = 0) of the interface tables, and clears the sent ones.
    /// </summary>
    class NewRecordsCheck
    {
        public int NewStockCount() { return CountUnsent("intf_store_stock"); }
        public int NewPharmacyStockCount() { return CountUnsent("intf_pharmacy_stock"); }
        public int NewAdjustmentCount() { return CountUnsent("intf_stock_adjustment"); }
        public int NewDispensedCount() { return CountUnsent("intf_stock_dispensed"); }
        public int NewIssuesCount() { return CountUnsent("intf_stock_issue"); }
        public int NewRequisitionCount() { return CountUnsent("intf_stock_requisition"); }
        public int NewReturnCount() { return CountUnsent("intf_stock_return"); }
        public int NewFacilityOrderCount() { return CountUnsent("intf_facility_order"); }
        public int NewGoodsReceivedCount() { return CountUnsent("intf_goods_received"); }
        public int NewInternetStatusCount() { return CountUnsent("intf_conn_status"); }
        public int NewPatientVisitCount() { return CountUnsent("intf_patient_visit"); }

        /// <summary>
        /// Deletes the rows of the table that are marked as sent (sync_status = 1).
        /// </summary>
        public void deleteRecord(string table)
        {
            // The table name is placed into the SQL text as given, so it must be a table of the
            // local database with a sync_status column.
            using (SqlConnection conn = new SqlConnection(DatabaseConnection.getLocalConnectionString()))
            {
                conn.Open();
                new SqlCommand("DELETE FROM " + table + " WHERE sync_status = 1", conn).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A database error is logged and counts as no rows.
        /// </summary>
        private int CountUnsent(string table)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DatabaseConnection.getLocalConnectionString()))
                {
                    conn.Open();
                    // Convert.ToInt32 takes the boxed COUNT(*) result whether it comes back as int
                    // or as a wider integer.
                    return Convert.ToInt32(new SqlCommand("SELECT COUNT(*) FROM " + table + " WHERE sync_status = 0", conn).ExecuteScalar());
                }
            }
            catch (SqlException e)
            {
                service.WriteToFile("ERROR: " + e.Message);
                return 0;
            }
        }

        private ModifyLocalSettings service = new ModifyLocalSettings();
    }
}
