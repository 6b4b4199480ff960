/*
 * Runs each upload job against rows put into its interface table through Sql and checks what
 * GatewayStub writes to Output, read back through Sent. Uploads pairs every destination with its
 * table, a row the job must send, an optional row its query must skip and the expected JSON item.
 * Jobs maps the same destination names, plus the catalog pull, to the calls that start each job.
 * The theories cover a single send, batches of fifty and rows with missing values. The facts check
 * that a failed status update, a missing key or token, and a denied or failed request leave the
 * rows unsent at sync_status 0.
 */
using System.Text.Json;
using RxSolutionSyncApp.APISyncTasks;
using Xunit;

namespace RxSolutionSyncApp.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test case, so the Harness constructor gives every case
    /// its own database and an empty Output.
    /// </summary>
    public class UploadTests : Harness
    {
        /// <summary>
        /// Each upload: its destination, its job, its table, the values of a pending row, the values of
        /// a row that its query leaves out (none where it reads every unsent row), and the item that
        /// the gateway should get.
        /// </summary>
        public static readonly TheoryData<string, string, string, string, string> Uploads = new()
        {
            { "stockonhand", "intf_store_stock",
                "(timestamp, intf_product_code, intf_unit_code, batch_number, quantity, expiry_date) VALUES ('2026-12-10 09:15:00', 'P1', 'U1', 'B1', 5, '2027-01-31')",
                "(intf_product_code, intf_unit_code, quantity, expiry_date) VALUES ('P2', 'U1', 5, '2027-01-31')",
                """{"src_facility_code":"FAC001","src_system_code":"RxSolution","src_product_code":"P1","src_batch_number":"B1","src_expiry_date":"2027-01-31","src_quantity":5,"src_timestamp":"2026-12-10T09:15:00"}""" },
            { "pharmacystock", "intf_pharmacy_stock",
                "(timestamp, intf_product_code, intf_unit_code, batch_number, quantity, expiry_date) VALUES ('2026-12-10 09:15:00', 'P1', 'U1', 'B1', 7, '2027-01-31')",
                "(intf_product_code, intf_unit_code, batch_number, quantity) VALUES ('P2', 'U1', 'B2', 7)",
                """{"src_facility_code":"FAC001","src_system_code":"RxSolution","src_product_code":"P1","src_batch_number":"B1","src_expiry_date":"2027-01-31","src_quantity":7,"src_timestamp":"2026-12-10T09:15:00"}""" },
            { "stockadjustment", "intf_stock_adjustment",
                "(timestamp, adjustment_type, adjustment_reason, adjustment_date, intf_product_code, batch_number, quantity, expiry_date) VALUES ('2026-12-10 09:15:00', 'LOSS', 'Expired', '2026-12-09', 'P1', 'B1', 3, '2027-01-31')",
                "(timestamp, adjustment_type, adjustment_date, intf_product_code, batch_number) VALUES ('2026-12-10 09:15:00', 'LOSS', '2026-12-09', 'P2', 'B2')",
                """{"src_facility_code":"FAC001","src_system_code":"RxSolution","src_adjustment_type":"LOSS","src_adjustment_reason":"Expired","src_batch_number":"B1","src_product_code":"P1","src_adjustment_date":"2026-12-09","src_expiry_date":"2027-01-31","src_quantity":3,"src_timestamp":"2026-12-10T09:15:00"}""" },
            { "stockdispensed", "intf_stock_dispensed",
                "(timestamp, dispense_date, intf_product_code, batch_number, quantity, patient_code, expiry_date) VALUES ('2026-12-10 09:15:00', '2026-12-09', 'P1', 'B1', 2, 'PAT1', '2027-01-31')",
                null,
                """{"FacilityCode":"FAC001","Source":"RxSolution","ProductCode":"P1","DispenseDate":"2026-12-09","PatientCode":"PAT1","BatchCode":"B1","Quantity":2,"Timestamp":"2026-12-10T09:15:00","ExpiryDate":"2027-01-31"}""" },
            { "stockissue", "intf_stock_issue",
                "(timestamp, issue_number, requisition_number, issue_date, intf_product_code, batch_number, quantity, expiry_date) VALUES ('2026-12-10 09:15:00', 'ISS1', 'REQ1', '2026-12-09', 'P1', 'B1', 4, '2027-01-31')",
                null,
                """{"FacilityCode":"FAC001","Source":"RxSolution","ProductCode":"P1","IssueDate":"2026-12-09","IssueNote":"ISS1","BatchCode":"B1","RequisitionNo":"REQ1","Quantity":4,"ExpiryDate":"2027-01-31","Timestamp":"2026-12-10T09:15:00"}""" },
            { "stockrequisition", "intf_stock_requisition",
                "(timestamp, requisition_number, requisition_date, intf_product_code, quantity, requisition_item_id) VALUES ('2026-12-10 09:15:00', 'REQ1', '2026-12-08', 'P1', 6, '9')",
                null,
                """{"FacilityCode":"FAC001","Source":"RxSolution","ProductCode":"P1","RequisitionDate":"2026-12-08","RequisitionNumber":"REQ1","RequisitionItemId":"","Quantity":6,"Timestamp":"2026-12-10T09:15:00"}""" },
            { "stockreturn", "intf_stock_return",
                "(timestamp, return_number, return_date, intf_product_code, batch_number, intf_unit_code, quantity) VALUES ('2026-12-10 09:15:00', 'RET1', '2026-12-09', 'P1', 'B1', 'U1', 1)",
                null,
                """{"facilityCode":"FAC001","application":"RxSolution","entryNumber":"RET1","entryDate":"2026-12-09","itemCode":"P1","batchNumber":"B1","unitCode":"U1","quantity":1,"timestamp":"2026-12-10T09:15:00"}""" },
            { "purchaseorder", "intf_facility_order",
                "(timestamp, order_date, intf_product_code, quantity, order_number, whs_order_ref) VALUES ('2026-12-10 09:15:00', '2026-12-07', 'P1', 50, 'ORD1', 'WHS1')",
                "(timestamp, order_date, intf_product_code, quantity, order_number) VALUES ('2026-12-10 09:15:00', '2026-12-07', 'P2', 50, 'ORD2')",
                """{"facility_code":"FAC001","rx_user":"RxSolution","product_code":"P1","voucher_number":"WHS1","order_number":"ORD1","order_date":"2026-12-07","quantity":50,"timestamp":"2026-12-10T09:15:00"}""" },
            { "goodsreceipt", "intf_goods_received",
                "(timestamp, receipt_date, intf_product_code, batch_number, quantity, supplier_code, receipt_number, order_number, expiry_date, whs_grn_ref) VALUES ('2026-12-10 09:15:00', '2026-12-06', 'P1', 'B1', 50, 'SUP', 'GRN1', 'ORD1', '2027-01-31', 'WGRN1')",
                "(timestamp, receipt_date, intf_product_code, order_number) VALUES ('2026-12-10 09:15:00', '2026-12-06', 'P2', 'ORD2')",
                """{"sourceofdata":"RxSolution","whscode":"FAC001","timestamp":"2026-12-10T09:15:00","receiptdate":"2026-12-06","receiptnumber":"GRN1","whsgrnref":"WGRN1","ordernumber":"ORD1","productcode":"P1","batchnumber":"B1","quantity":50,"expirydate":"2027-01-31","supplier_code":"SUP"}""" },
            { "internetstatus", "intf_conn_status",
                "(timestamp, status_date, status) VALUES ('2026-12-10 09:15:00', '2026-12-10', 1)",
                null,
                """{"whscode":"FAC001","sourceofdata":"RxSolution","date":"2026-12-10","status":1,"timestamp":"2026-12-10 09:15:00"}""" },
            { "patientvisit", "intf_patient_visit",
                "(intf_facility_code, timestamp, intf_patient_code, sex, age, visit_date, intf_product_code, batch_number, product_quantity, intf_regimen_code, patient_category) VALUES ('F', '2026-12-10 09:15:00', 'PAT1', 'F', 34, '2026-12-09', 'P1', 'B1', 2, 'REG1', 'Adult')",
                "(intf_facility_code, intf_patient_code, sex, age, visit_date, batch_number) VALUES ('F', 'PAT2', 'M', 20, '2026-12-09', 'B2')",
                """{"sourceofdata":"RxSolution","whscode":"FAC001","timestamp":"2026-12-10T09:15:00","visitdate":"2026-12-09","gender":"F","productcode":"P1","patientcode":"PAT1","batchnumber":"B1","regimencode":"REG1","quantity":2,"ageinmonths":34,"patientcategory":"Adult"}""" },
        };

        /// <summary>
        /// Every gateway job, the catalog pull first, each called as Program.Main calls it.
        /// </summary>
        static readonly Dictionary<string, Func<Task>> Jobs = new()
        {
            ["rxpipcatalog"] = () => new NPCSyncTool().syncCatalog(),
            ["stockonhand"] = () => new SyncStock().SyncStockStatus(),
            ["pharmacystock"] = () => new SyncPharmacyStock().Syncpharmacystock(),
            ["stockadjustment"] = () => new SyncStockAdjustment().SyncAdjustment(),
            ["stockdispensed"] = () => new SyncStockDispensed().Syncstockdispense(),
            ["stockissue"] = () => new SyncStockIssue().Syncstockissued(),
            ["stockrequisition"] = () => new SyncStockRequisition().Syncstockrequested(),
            ["stockreturn"] = () => new SyncStockReturn().Syncstockreturned(),
            ["purchaseorder"] = () => new SyncFacilityOrder().Syncfacilityorder(),
            ["goodsreceipt"] = () => new SyncGoodsReceived().Syncgoodsreceived(),
            ["internetstatus"] = () => new SyncInternetStatus().Syncinternetstatus(),
            ["patientvisit"] = () => new SyncPatientVisit().Syncpatientvisits(),
        };

        [Theory]
        [MemberData(nameof(Uploads))]
        public async Task AnUploadSendsItsPendingRowsThenMarksAndDeletesThem(string destination, string table, string pending, string leftOut, string item)
        {
            // The inserts below need the tables that the intf_tables.sql script creates.
            CreateInterfaceTables();
            Sql($"INSERT INTO {table} {pending}");
            // For stockonhand, this second row lacks the timestamp and batch number, so the job's
            // query must pass it by.
            if (leftOut != null) Sql($"INSERT INTO {table} {leftOut}");

            // Uploads and Jobs share destination names, so a new Uploads entry needs a Jobs entry
            // under the same key, or this lookup throws KeyNotFoundException.
            await Jobs[destination]();

            // Exactly one upload must arrive, its array holding only the pending row's item, with
            // the facility and source codes that the row itself does not hold.
            Assert.Equal(new[] { "[" + item + "]" }, Sent(destination));
            // The sent row must be deleted, not just marked. With no leftOut the table ends empty;
            // otherwise only the skipped row remains, at sync_status 0, which SQLite returns as
            // the Int64 0L.
            Assert.Equal(leftOut == null ? new object[0] : new object[] { 0L }, Sql($"SELECT sync_status FROM {table}").Select(r => r[0]));
        }

        /// <summary>
        /// Keeps destination, table and pending row from each Uploads entry and drops leftOut and
        /// item.
        /// </summary>
        public static IEnumerable<object[]> Pending => Uploads.Select(upload => upload.Take(3).ToArray());

        [Theory]
        [MemberData(nameof(Pending))]
        public async Task MoreThanFiftyPendingRowsGoUpFiftyAnUpload(string destination, string table, string pending)
        {
            CreateInterfaceTables();
            // Inserts the same pending row 51 times, one more than a single upload holds.
            for (int row = 0; row < 51; row++) Sql($"INSERT INTO {table} {pending}");

            await Jobs[destination]();

            // Each output line is one upload, and its root array length is its item count, so the
            // 51 rows must leave as an upload of 50 followed by one of 1.
            Assert.Equal(new[] { 50, 1 }, Sent(destination).Select(upload => JsonDocument.Parse(upload).RootElement.GetArrayLength()));
            // All 51 rows must be gone, the second upload's as well as the first fifty.
            Assert.Empty(Sql($"SELECT * FROM {table}"));
        }

        /// <summary>
        /// For each upload whose query lets a row without its timestamp, date or quantity through: such
        /// a row and the item that the gateway should get, with nulls where the values are missing.
        /// </summary>
        public static readonly TheoryData<string, string, string, string> RowsWithNulls = new()
        {
            { "stockonhand", "intf_store_stock", "(intf_product_code, intf_unit_code, batch_number, quantity, expiry_date) VALUES ('P1', 'U1', 'B1', 5, '2027-01-31')",
                """{"src_facility_code":"FAC001","src_system_code":"RxSolution","src_product_code":"P1","src_batch_number":"B1","src_expiry_date":"2027-01-31","src_quantity":5,"src_timestamp":null}""" },
            { "pharmacystock", "intf_pharmacy_stock", "(intf_product_code, intf_unit_code, batch_number, quantity, expiry_date) VALUES ('P1', 'U1', 'B1', 7, '2027-01-31')",
                """{"src_facility_code":"FAC001","src_system_code":"RxSolution","src_product_code":"P1","src_batch_number":"B1","src_expiry_date":"2027-01-31","src_quantity":7,"src_timestamp":null}""" },
            { "stockdispensed", "intf_stock_dispensed", "(intf_product_code, batch_number, patient_code) VALUES ('P1', 'B1', 'PAT1')",
                """{"FacilityCode":"FAC001","Source":"RxSolution","ProductCode":"P1","DispenseDate":null,"PatientCode":"PAT1","BatchCode":"B1","Quantity":null,"Timestamp":null,"ExpiryDate":null}""" },
            { "stockissue", "intf_stock_issue", "(issue_number, requisition_number, intf_product_code, batch_number) VALUES ('ISS1', 'REQ1', 'P1', 'B1')",
                """{"FacilityCode":"FAC001","Source":"RxSolution","ProductCode":"P1","IssueDate":null,"IssueNote":"ISS1","BatchCode":"B1","RequisitionNo":"REQ1","Quantity":null,"ExpiryDate":null,"Timestamp":null}""" },
            { "stockrequisition", "intf_stock_requisition", "(requisition_number, intf_product_code) VALUES ('REQ1', 'P1')",
                """{"FacilityCode":"FAC001","Source":"RxSolution","ProductCode":"P1","RequisitionDate":null,"RequisitionNumber":"REQ1","RequisitionItemId":"","Quantity":null,"Timestamp":null}""" },
            { "purchaseorder", "intf_facility_order", "(intf_product_code, quantity, order_number, whs_order_ref) VALUES ('P1', 50, 'ORD1', 'WHS1')",
                """{"facility_code":"FAC001","rx_user":"RxSolution","product_code":"P1","voucher_number":"WHS1","order_number":"ORD1","order_date":null,"quantity":50,"timestamp":null}""" },
        };

        [Theory]
        [MemberData(nameof(RowsWithNulls))]
        public async Task ARowWithoutItsDatesOrQuantityGoesUpWithNulls(string destination, string table, string pending, string item)
        {
            // Each row here lacks columns that its Uploads entry fills, and the job must still
            // send it.
            CreateInterfaceTables();
            Sql($"INSERT INTO {table} {pending}");

            // The time limit fails a job that repeats a failing pass without end.
            await Jobs[destination]().WaitAsync(TimeSpan.FromSeconds(30));

            // The item carries JSON null for each value the row lacks, such as src_timestamp for a
            // stock row inserted without a timestamp.
            Assert.Equal(new[] { "[" + item + "]" }, Sent(destination));
            // Such a row is deleted after the upload, like a complete one.
            Assert.Empty(Sql($"SELECT * FROM {table}"));
        }

        [Fact]
        public async Task AFailedStatusUpdateIsLoggedAndNothingIsCleared()
        {
            CreateInterfaceTables();
            // TheoryData yields each entry as an object array, so index 2 is the pharmacystock
            // entry's pending values.
            Sql("INSERT INTO intf_pharmacy_stock " + Uploads.First(upload => upload[0].Equals("pharmacystock"))[2]);
            // The trigger aborts every UPDATE of the table, so marking the sent row fails after
            // the upload has gone out.
            Sql("CREATE TRIGGER refuse_updates BEFORE UPDATE ON intf_pharmacy_stock BEGIN SELECT RAISE(ABORT, 'the table is locked'); END");

            await Jobs["pharmacystock"]();

            // The one upload still reaches the gateway before the update is refused.
            Assert.Single(Sent("pharmacystock"));
            // The refusal is logged as an error, and no success line may follow it.
            Assert.Contains(": ERROR - ", Log());
            Assert.DoesNotContain("Sync Status updated successfully", Log());
            // The row is neither marked nor deleted, so one row remains with sync_status 0.
            Assert.Equal(new object[] { 0L }, Sql("SELECT sync_status FROM intf_pharmacy_stock").Select(r => r[0]));
        }

        [Fact]
        public async Task NoJobSendsAnythingWithoutApiKeyOrToken()
        {
            SeedEveryTable();
            // Each pass blanks one credential, first api_key and then the token, and names the
            // warning that every job must log for it.
            foreach (var (apiKey, token, warning) in new[] {
                ("", ValidToken, "WARNING: API KEY NOT ACTIVATED. PLEASE CONTACT ADMINISTRATOR"),
                ("api-key", "", "WARNING: ERROR OCCURED WHILE GENERATING TOKEN. PLEASE CONTACT ADMINISTRATOR") })
            {
                SetAppSettings(token, apiKey, "");
                // All twelve jobs, the catalog pull included, run in each pass.
                await RunEveryJobAndExpect(warning);
            }
            // Checked once after both passes: no upload file exists and every seeded row is still
            // unsent.
            AssertNothingSent();
        }

        [Fact]
        public async Task ADeniedOrFailedRequestLeavesTheRowsUnsent()
        {
            SeedEveryTable();
            // A well-formed token that differs from the gateway's must give the access-denied
            // line.
            SetAppSettings(Base64("another-token"), "api-key", "");
            await RunEveryJobAndExpect("INFO: Access Denied - Unable to connect to Remote Server. Please contact Administrator");

            // A quote in the token breaks the request's JSON, and the gateway answers 400.
            SetAppSettings(Base64("bad\"token"), "api-key", "");
            // Only the start of the gateway's 400 body is matched, after the ": ERROR - " prefix.
            await RunEveryJobAndExpect(": ERROR - {\"data\":null,\"returnCode\":\"400\"");
            AssertNothingSent();
            // Neither refusal may move lastpull_date off its empty value.
            Assert.Equal("", LastPullDate());
        }

        /// <summary>
        /// Puts one pending row from Uploads into each of the eleven upload tables, so every job
        /// but the catalog pull has something to send.
        /// </summary>
        void SeedEveryTable()
        {
            CreateInterfaceTables();
            foreach (var upload in Uploads) Sql($"INSERT INTO {upload[1]} {upload[2]}");
        }

        /// <summary>
        /// Counts the line through Split, which gives one piece more than there are matches; a log
        /// holding the line twice splits into three pieces. After the run, the count must have
        /// grown by exactly Jobs.Count, which is twelve.
        /// </summary>
        async Task RunEveryJobAndExpect(string line)
        {
            int before = Log().Split(line).Length;
            // Each job is awaited before the next one starts.
            foreach (var job in Jobs.Values) await job();
            Assert.Equal(before + Jobs.Count, Log().Split(line).Length);
        }

        /// <summary>
        /// Output was emptied in the constructor, so any file there comes from this test.
        /// </summary>
        void AssertNothingSent()
        {
            Assert.Empty(Directory.GetFiles(Output));
            // Each table holds only its single seeded row, which must still have sync_status 0.
            foreach (var upload in Uploads) Assert.Equal(new object[] { 0L }, Sql($"SELECT sync_status FROM {upload[1]}").Select(r => r[0]));
        }
    }
}
