/*
 * Uploads unsynced goods-received rows from the local intf_goods_received table to the gateway in
 * passes of up to 50. Syncgoodsreceived reads the gateway URL, facility code, stored token and API
 * key, and stops with a logged warning if either stored value is empty. Otherwise it sizes the
 * loop from NewGoodsReceivedCount. Each pass reads rows through GetData, turns them into JSON
 * items and posts them with the decrypted token; on a returnCode of "200" it calls
 * updateGoodsReceivedTable with that pass's ids, then deleteRecord. The service field is shared by
 * both methods for WriteToFile and Decrypt calls.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;
using RxSolutionSyncApp.config;
using RxSolutionSyncApp.GenericTasks;

namespace RxSolutionSyncApp.APISyncTasks
{
    class SyncGoodsReceived
    {
        /// <summary>
        /// One ModifyLocalSettings instance per sync object. The loop and updateGoodsReceivedTable
        /// both write their file log lines through it, and its Decrypt result is what goes into the
        /// request body.
        /// </summary>
        ModifyLocalSettings service = new ModifyLocalSettings();
        public async Task Syncgoodsreceived()
        {
            // The whole sync runs on a thread-pool thread. The awaited task completes only after
            // the last pass has finished, and the early returns below simply end the lambda.
            await Task.Run(() => {
                /* Fetch Application configs. */
                string gateway_url = Config.Default.GATEWAY_URL;
                string facilityCode = Config.Default.FACILITY_CODE;
                string sourceOfData = "RxSolution";

                /* Fetch Stored Settings. */
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // Both the token and api_key entries must exist in appSettings. The indexer gives
                // null for a missing key, and reading Value then throws outside any try block,
                // which faults the returned task.
                string generatedToken = config.AppSettings.Settings["token"].Value;
                var APIKey = config.AppSettings.Settings["api_key"].Value;
                // The API key is checked before the token, so when both are empty only the API-key
                // warning is written.
                if (string.IsNullOrEmpty(APIKey))
                {
                    string warnA = "WARNING: API KEY NOT ACTIVATED. PLEASE CONTACT ADMINISTRATOR";
                    service.WriteToFile(warnA);
                    return;
                }
                else
                {
                    if (string.IsNullOrEmpty(generatedToken))
                    {
                        string warn = "WARNING: ERROR OCCURED WHILE GENERATING TOKEN. PLEASE CONTACT ADMINISTRATOR";
                        service.WriteToFile(warn);
                        return;
                    }
                    else
                    {
                        NewRecordsCheck newRecords = new NewRecordsCheck();
                        int Records = newRecords.NewGoodsReceivedCount();
                        // The division is done in double so the fraction survives before rounding
                        // up: 120 records give 2.4, so 3 passes; exactly 50 give 1 pass.
                        int limit = (int)Math.Ceiling((double)Records / 50);
                         int page = 1;
                        // A count of zero gives a limit of 0, which skips the loop and only logs
                        // that there is nothing to synchronize.
                        if (limit > 0)
                        {
                            // Each pass selects at most 50 matching rows; once sent they are
                            // marked and deleted, so the next pass selects the next 50.
                            while (page <= limit)
                            {
                                // Each pass has its own try, so an exception from the query,
                                // serialization or body building ends only that pass and the loop
                                // continues.
                                try
                                {
                                    //check for data to sync, add necessary tasks, send data to API
                                    /* 1. Pick data that has not been synced */
                                    DataTable importedData = GetData("SELECT TOP 50 [intf_grn_id],[intf_facility_code],[timestamp],[receipt_date],[intf_product_code],[intf_unit_code],[batch_number],[quantity],[supplier_code],[receipt_number],[order_number],[expiry_date],[whs_grn_ref],[sync_status] " +
                                               "FROM intf_goods_received WHERE [sync_status] = 0 AND receipt_date IS NOT NULL AND supplier_code IS NOT NULL AND order_number IS NOT NULL");


                                    // The query's WHERE clause requires receipt_date,
                                    // supplier_code and order_number to be non-null, so those
                                    // fields always take the formatted branch below; other columns
                                    // can still be DBNull.
                                    List<string> serializedItemList = new List<string>();
                                    // This pass's ids only, so a successful pass marks just the
                                    // rows it sent.
                                    List<string> Ids = new List<string>();

                                    /* 2. Convert DataTable rows to List */
                                    for (int i = 0; i < importedData.Rows.Count; i++)
                                    {
                                        // The id is recorded before the row is serialized. If
                                        // serializing throws, the pass ends and its list is
                                        // dropped, so nothing of it is marked as synced.
                                        Ids.Add(Convert.ToString(importedData.Rows[i]["intf_grn_id"]));
                                        // A null column keeps its DBNull value, which Json.NET
                                        // writes as JSON null. Otherwise timestamp becomes the
                                        // date, a literal T and the 24-hour time to the second;
                                        // receipt and expiry dates become date only; quantity
                                        // becomes an integer; the rest become strings. Indented
                                        // formatting puts line breaks inside each item, and the
                                        // join below keeps them.
                                        string jsonify_item = JsonConvert.SerializeObject(
                                                    new
                                                    {
                                                        sourceofdata = sourceOfData,
                                                        whscode = facilityCode,
                                                        timestamp = importedData.Rows[i]["timestamp"] == DBNull.Value ? importedData.Rows[i]["timestamp"] : Convert.ToDateTime(importedData.Rows[i]["timestamp"]).ToString("yyyy-MM-ddTHH:mm:ss"),
                                                        receiptdate = importedData.Rows[i]["receipt_date"] == DBNull.Value ? importedData.Rows[i]["receipt_date"] : Convert.ToDateTime(importedData.Rows[i]["receipt_date"]).ToString("yyyy-MM-dd"),
                                                        receiptnumber = importedData.Rows[i]["receipt_number"] == DBNull.Value ? importedData.Rows[i]["receipt_number"] : Convert.ToString(importedData.Rows[i]["receipt_number"]),
                                                        whsgrnref = importedData.Rows[i]["whs_grn_ref"] == DBNull.Value ? importedData.Rows[i]["whs_grn_ref"] : Convert.ToString(importedData.Rows[i]["whs_grn_ref"]),
                                                        ordernumber = importedData.Rows[i]["order_number"] == DBNull.Value ? importedData.Rows[i]["order_number"] : Convert.ToString(importedData.Rows[i]["order_number"]),
                                                        productcode = importedData.Rows[i]["intf_product_code"] == DBNull.Value ? importedData.Rows[i]["intf_product_code"] : Convert.ToString(importedData.Rows[i]["intf_product_code"]),
                                                        batchnumber = importedData.Rows[i]["batch_number"] == DBNull.Value ? importedData.Rows[i]["batch_number"] : Convert.ToString(importedData.Rows[i]["batch_number"]),
                                                        quantity = importedData.Rows[i]["quantity"] == DBNull.Value ? importedData.Rows[i]["quantity"] : Convert.ToInt32(importedData.Rows[i]["quantity"]),
                                                        expirydate = importedData.Rows[i]["expiry_date"] == DBNull.Value ? importedData.Rows[i]["expiry_date"] : Convert.ToDateTime(importedData.Rows[i]["expiry_date"]).ToString("yyyy-MM-dd"),
                                                        supplier_code = importedData.Rows[i]["supplier_code"] == DBNull.Value ? importedData.Rows[i]["supplier_code"] : Convert.ToString(importedData.Rows[i]["supplier_code"])
                                                    }, Formatting.Indented);
                                        serializedItemList.Add(jsonify_item);
                                    }

                                    /* add them to the items array */
                                    // Builds a JSON array by string join. Zero rows give "[]" and
                                    // the request is still posted.
                                    string serializedData = "[" + string.Join(",", serializedItemList) + "]";

                                    /* 3. Build JSON FOR API */
                                    //First, Make API Request
                                    string destination = "goodsreceipt";
                                    string systemRoute = "GENERAL";
                                    // The token is decrypted anew on each pass. The body then
                                    // wraps a single object in a "required" array holding
                                    // destination, systemroute, token and items. The values are
                                    // spliced in by concatenation, so the items text goes in as
                                    // raw JSON.
                                    string token = service.Decrypt(generatedToken);
                                    /* Build Request Body */
                                    string body = @"{""required"":[{""destination"":"""+ destination + @""",""systemroute"":"""+ systemRoute + @""",""token"":"""+ token + @""",""items"":" + serializedData + @"}]}";

                                    /* Create new HTTP/REST Client and Set Endpoint. */
                                    RestClient client = new RestClient(gateway_url);
                                    // A timeout of -1 sets no time limit, so Execute holds this
                                    // pass until the server answers or the connection fails.
                                    client.Timeout = -1;

                                    /* Set POST Request */
                                    var request = new RestRequest(Method.POST);
                                    request.AddHeader("Content-Type", "application/json; charset=utf-8");
                                    request.AddParameter("application/json", body, ParameterType.RequestBody);
                                    try
                                    {
                                        // RestSharp's Execute reports transport failures in the
                                        // response instead of throwing, so a failed connection
                                        // arrives here as empty Content.
                                        IRestResponse response = client.Execute(request);
                                        //Deserialize Response and Get Single Values from Response Body
                                        DictionaryData jsonResponse = JsonConvert.DeserializeObject<DictionaryData>(response.Content);
                                        // Empty Content deserializes to null, and reading Data
                                        // then throws; text that is not JSON throws inside
                                        // DeserializeObject. Both cases land in the catch below,
                                        // which logs only the message.
                                        string returnData = jsonResponse.Data;
                                        string code = jsonResponse.Code;

                                        // The access-denied text is tested before returnCode, so
                                        // it is logged as INFO whatever the code is. The pass's
                                        // rows stay at sync_status 0.
                                        if (returnData == "Endpoint Access Denied")
                                        {
                                            string info = "INFO: Access Denied - Unable to connect to Remote Server. Please contact Administrator";
                                            service.WriteToFile(info);
                                        }
                                        else
                                        {
                                            // This compares returnCode from the JSON body as a
                                            // string and ignores the HTTP status. Only "200" leads
                                            // to marking and deleting.
                                            if (code == "200")
                                            {
                                                try
                                                {
                                                    string success = DateTime.Now.ToString() + ": INFO - Goods Received data Uploaded: ";
                                                    service.WriteToFile(success);
                                                    //Updates Intf Goods Received Table
                                                    updateGoodsReceivedTable(Ids);
                                                    //delete synced records
                                                    // Runs after the status update. The update passes
                                                    // its errors on, so this is skipped if marking
                                                    // failed.
                                                    newRecords.deleteRecord("[intf_goods_received]");
                                                }
                                                catch (Exception exception)
                                                {
                                                    // Only the stack trace is logged here, not the
                                                    // exception message.
                                                    string error = DateTime.Now.ToString() + ": ERROR - " + exception.StackTrace;
                                                    service.WriteToFile(error);
                                                }
                                            }
                                            else
                                            {
                                                // Any other code logs the raw response text. Nothing
                                                // is marked, so the next pass's query selects these
                                                // same rows again.
                                                string error = DateTime.Now.ToString() + ": ERROR - " + response.Content;
                                                service.WriteToFile(error);
                                            }
                                        }
                                    }
                                    catch (Exception err)
                                    {
                                        service.WriteToFile(err.Message);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Errors from the query, serialization or body building go
                                    // only to the console, not to WriteToFile.
                                    Console.WriteLine(e);
                                }
                                // page advances whatever the outcome, so the loop runs exactly
                                // limit passes. A pass that failed is retried only while passes
                                // remain.
                                page++;
                            }
                        }
                        else
                        {
                            service.WriteToFile("INFO: No Goods Received Data to Synchronize !!!");
                        }
                    }
                }
            });
        }
        /// <summary>
        /// Maps the gateway reply's data, returnCode and returnMessage fields onto strings. Each
        /// sync class declares its own nested copy, so these are distinct types.
        /// </summary>
        public class DictionaryData
        {
            [JsonProperty("data")]
            public string Data { get; set; }
            [JsonProperty("returnCode")]
            public string Code { get; set; }
            [JsonProperty("returnMessage")]
            public string Message { get; set; }
        }
        /// <summary>
        /// Runs the given SQL text unchanged, with no parameters, on a new connection to the local
        /// database and returns the filled table.
        /// </summary>
        private DataTable GetData(string query)
        {

            SqlCommand cmd = new SqlCommand(query);
            using (SqlConnection con = new SqlConnection(DatabaseConnection.getLocalConnectionString()))
            {
                using (SqlDataAdapter sda = new SqlDataAdapter())
                {
                    cmd.Connection = con;
                    sda.SelectCommand = cmd;
                    using (DataTable dt = new DataTable())
                    {
                        // Fill opens the closed connection itself and closes it when done, which
                        // is why no Open call appears here.
                        sda.Fill(dt);
                        return dt;
                    }
                }
            }
        }
        //Updates Sync Status On Goods Received Table
        public void updateGoodsReceivedTable(List<string> ids)
        {
            try
            {
                /* Set Updared Record Status. */
                using SqlConnection con = new SqlConnection(DatabaseConnection.getLocalConnectionString());
                con.Open();
                int limit = ids.Count;

                // Each id gets its own UPDATE with no transaction, so if one fails the earlier
                // ones stay committed. An empty list runs no updates and still logs success.
                for (int i = 0; i < limit; i++)
                {
                    SqlCommand cmd = new SqlCommand("UPDATE [intf_goods_received] SET sync_status = 1 WHERE intf_grn_id = @id", con);
                    // The ids were kept as strings and are parsed back to int here. A value that
                    // is not an integer throws FormatException, which reaches the caller.
                    int rowId = Convert.ToInt32(ids[i]);
                    cmd.Parameters.AddWithValue("@id", rowId);
                    cmd.ExecuteNonQuery();
                }
                // When an update throws, Close is skipped and the using declaration disposes the
                // connection.
                con.Close();
                string msg = "Goods Received Sync Status updated successfully";
                service.WriteToFile(msg);

            }
            catch (Exception e)
            {
                // Errors are printed and passed on, so the caller logs them and skips the
                // delete.
                Console.WriteLine(e);
                // The bare throw keeps the original stack trace for the caller's log entry.
                throw;
            }
        }
    }
}
