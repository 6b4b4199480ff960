/*
 * Posts pending stock-requisition rows from the local intf_stock_requisition table to the remote
 * gateway, up to 50 rows per request. Syncstockrequested first requires a non-empty API key and
 * stored token, then takes its pass count from NewRequisitionCount and on every pass loads rows
 * with GetData, builds one JSON item per row and sends them together in one envelope. On return
 * code "200", updateStockRequisitionTable sets sync_status to 1 for the ids sent in that pass, and
 * deleteRecord is then called on the table. Logging of progress and replies goes through the
 * service field, and exceptions raised while building a batch are printed to the console.
 */
using Newtonsoft.Json;
using RestSharp;
using RxSolutionSyncApp.GenericTasks;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace RxSolutionSyncApp.APISyncTasks
{
    class SyncStockRequisition
    {

        /// <summary>
        /// Task.Run moves the whole sync onto a thread-pool thread so awaiting callers are not
        /// blocked. Exceptions inside the loop are caught per pass, but anything thrown during
        /// setup reaches the awaiting caller.
        /// </summary>
        public async Task Syncstockrequested()
        {
            await Task.Run(() =>
            {

                string GATEWAY_URL = Config.Default.GATEWAY_URL;
                string FACILITY_CODE = Config.Default.FACILITY_CODE;
                string SOFTWARE = "RxSolution";

                // The configuration file is reopened on each call, so api_key and token values
                // saved since the last run are seen here.
                Configuration configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                string storedtoken = configFile.AppSettings.Settings["token"].Value;
                string error;

                if (string.IsNullOrEmpty(configFile.AppSettings.Settings["api_key"].Value))
                {
                    error = "WARNING: API KEY NOT ACTIVATED. PLEASE CONTACT ADMINISTRATOR";
                    service.WriteToFile(error);
                    return;
                }

                // Each guard writes one warning and ends the task before any rows are read.
                if (string.IsNullOrEmpty(storedtoken))
                {
                    error = "WARNING: ERROR OCCURED WHILE GENERATING TOKEN. PLEASE CONTACT ADMINISTRATOR";
                    service.WriteToFile(error);
                    return;
                }

                NewRecordsCheck newRecords = new NewRecordsCheck();

                // Pass count is pending rows over 50, rounded up: 230 rows give 230 / 50.0 = 4.6,
                // so 5 passes. Zero rows give 0 and lead to the early return below.
                int pages = (int)Math.Ceiling(newRecords.NewRequisitionCount() / 50.0);
                int page = 1;

                if (pages <= 0)
                {
                    service.WriteToFile("INFO: No Stock Requisition Data to Synchronize !!!");
                    return;
                }

                // The loop body always runs once, which is acceptable only because the pages <= 0
                // case has already returned.
                do
                {
                    try
                    {

                        //intf_req_id,intf_facility_code,timestamp,requisition_number,requisition_date,intf_product_code,intf_unit_code,quantity,sync_status,requisition_item_id
                        DataTable stockRequisition = GetData("SELECT TOP 50 [intf_req_id],[intf_facility_code],[timestamp],[requisition_number],[requisition_date],[intf_product_code],[intf_unit_code],"+
                            "[quantity],[sync_status],[requisition_item_id] FROM intf_stock_requisition WHERE [sync_status] = 0");

                        var allIndividualStockRequisitionListJsonStrings = new List<String>();
                        var allIds = new List<String>();

                        // Each pass reads at most 50 rows still at sync_status 0; once sent they
                        // are marked and deleted, so the next pass reads the next 50.
                        for (int g = 0; g < stockRequisition.Rows.Count; g++)
                        {
                            // allIds holds this pass's ids only, so a successful pass marks just
                            // the rows it sent.
                            allIds.Add(Convert.ToString(stockRequisition.Rows[g]["intf_req_id"]));

                            // A missing date or quantity comes back as DBNull and is sent as null;
                            // a missing text value is converted to an empty string.
                            // RequisitionItemId is always sent empty.
                            var jsonobj = new
                            {
                                FacilityCode = FACILITY_CODE,
                                Source = SOFTWARE,
                                ProductCode = (stockRequisition.Rows[g]["intf_product_code"] == null) ? stockRequisition.Rows[g]["intf_product_code"] :
                                    Convert.ToString(stockRequisition.Rows[g]["intf_product_code"]),
                                RequisitionDate = (stockRequisition.Rows[g]["requisition_date"] is DBNull) ? stockRequisition.Rows[g]["requisition_date"] :
                                    Convert.ToDateTime(stockRequisition.Rows[g]["requisition_date"]).ToString("yyyy-MM-dd"),
                                
                                RequisitionNumber = (stockRequisition.Rows[g]["requisition_number"] == null) ? stockRequisition.Rows[g]["requisition_number"] :
                                    Convert.ToString(stockRequisition.Rows[g]["requisition_number"]),
                                RequisitionItemId = "",
                                Quantity = (stockRequisition.Rows[g]["quantity"] is DBNull) ? stockRequisition.Rows[g]["quantity"] :
                                    Convert.ToInt32(stockRequisition.Rows[g]["quantity"]),
                                Timestamp = (stockRequisition.Rows[g]["timestamp"] is DBNull) ? stockRequisition.Rows[g]["timestamp"] :
                                    Convert.ToDateTime(stockRequisition.Rows[g]["timestamp"]).ToString("yyyy-MM-ddTHH:mm:ss"),

                            };

                            // Items are serialized one by one, indented, and later joined with
                            // commas inside brackets.
                            string stockList = JsonConvert.SerializeObject(jsonobj, Formatting.Indented);
                            allIndividualStockRequisitionListJsonStrings.Add(stockList);

                        }

                        // Two rows X and Y become "[{...X},{...Y}]". A pass that reads nothing
                        // still posts "[]" as its items.
                        string allJoinedStockRequisitionJsonStrings = "[" + String.Join(",", allIndividualStockRequisitionListJsonStrings) + "]";

                        string systemroute = "GENERAL";
                        string decryptedToken = service.Decrypt(storedtoken);

                        // The envelope's single "required" entry names destination
                        // "stockrequisition", route "GENERAL", the decrypted token and the items.
                        // It is assembled as text, so the items string is inserted verbatim.
                        string json = "{\"required\":[{\"destination\":\"stockrequisition\",\"systemroute\":\"" + systemroute + "\",\"token\":\"" + decryptedToken + "\",\"items\":" + allJoinedStockRequisitionJsonStrings + "}]}";

                        RestClient client = new RestClient(GATEWAY_URL);
                        client.Timeout = -1;
                        var request = new RestRequest(Method.POST);
                        request.AddHeader("Content-Type", "application/json; charset=utf-8");
                        request.AddParameter("application/json", json, ParameterType.RequestBody);

                        try
                        {
                            // A send failure or a reply that cannot be read as DictionaryData ends
                            // in the catch below, where only the message is logged and no ids are
                            // marked.
                            IRestResponse response = client.Execute(request);

                            DictionaryData dictObj = JsonConvert.DeserializeObject<DictionaryData>(response.Content);
                            string returnData = dictObj.Data;
                            string code = dictObj.Code;

                            // The denial text is checked first, so a denied reply is logged as
                            // such regardless of its return code.
                            if (returnData == "Endpoint Access Denied")
                            {
                                string accessDenial = "INFO: Access Denied - Unable to connect to Remote Server. Please contact Administrator";
                                service.WriteToFile(accessDenial);
                            }
                            else if (code == "200")
                            {
                                //create a file to log some API response
                                try
                                {
                                    string success = DateTime.Now.ToString() + ": INFO - Stock Requisition data Uploaded: ";
                                    service.WriteToFile(success);

                                    // updateStockRequisitionTable runs before deleteRecord; if it
                                    // throws, the deletion is skipped and the stack trace is
                                    // logged.
                                    updateStockRequisitionTable(allIds);
                                    newRecords.deleteRecord("[intf_stock_requisition]");
                                }
                                catch (Exception e)
                                {
                                    string rError = DateTime.Now.ToString() + ": ERROR - " + e.StackTrace;
                                    service.WriteToFile(rError);
                                }
                            }
                            else
                            {
                                // Any return code other than "200" logs the full reply body and
                                // leaves the rows unsynced.
                                string rError = DateTime.Now.ToString() + ": ERROR - " + response.Content;
                                service.WriteToFile(rError);
                            }
                        }
                        catch (Exception ex)
                        {
                            service.WriteToFile(ex.Message);
                        }
                        // The page advances on every pass, here or in the catch below, so a
                        // failing pass is not repeated forever.
                        page++;
                    }
                    catch (Exception ex)
                    {
                        // Errors from the query or from building the items reach this catch and
                        // are printed to the console instead of the log file.
                        Console.WriteLine(ex);
                        page++;
                    }

                } while (page <= pages);

            });
        }
        /// <summary>
        /// Runs the SELECT and hands back its rows in a DataTable. Fill opens and closes the
        /// connection itself.
        /// </summary>
        private DataTable GetData(string query)
        {
            SqlCommand cmd = new SqlCommand(query);
            using (SqlConnection con = new SqlConnection(config.DatabaseConnection.getLocalConnectionString()))
            {
                using (SqlDataAdapter sda = new SqlDataAdapter())
                {
                    cmd.Connection = con;
                    sda.SelectCommand = cmd;
                    using (DataTable dt = new DataTable())
                    {
                        sda.Fill(dt);
                        return dt;
                    }
                }
            }
        }

        /// <summary>
        /// Sets sync_status to 1 for every id using one parameterized UPDATE per id on a single
        /// open connection. Without a transaction, ids updated before a failure remain marked.
        /// </summary>
        public void updateStockRequisitionTable(List<string> ids)
        {
            try
            {
                using SqlConnection conn = new SqlConnection(config.DatabaseConnection.getLocalConnectionString());
                conn.Open();
                for (int i = 0; i < ids.Count; i++)
                {
                    SqlCommand command = new SqlCommand("UPDATE [intf_stock_requisition] SET sync_status = 1 WHERE intf_req_id = @id", conn);

                    // Ids come back as strings from intf_req_id and are parsed to int. A
                    // non-numeric value throws FormatException.
                    int id = Convert.ToInt32(ids[i]);

                    command.Parameters.AddWithValue("@id", id);

                    command.ExecuteNonQuery();
                }
                conn.Close();

                string txtLogs = "Stock Requisition Sync Status updated successfully";
                service.WriteToFile(txtLogs);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                // The exception is rethrown so the caller's catch logs the stack trace and does
                // not call deleteRecord.
                throw;
            }
        }
        /// <summary>
        /// Gateway reply shape. "data" carries message text, and "returnCode" is held as a string
        /// and tested against "200" as text.
        /// </summary>
        public class DictionaryData
        {
            [JsonProperty("data")]
            public String Data { get; set; }

            [JsonProperty("returnCode")]
            public String Code { get; set; }

            [JsonProperty("returnMessage")]
            public String Message { get; set; }
        }
        private ModifyLocalSettings service = new ModifyLocalSettings();
    }
}
