/*
 * Sends pending rows of intf_stock_adjustment to the gateway's stockadjustment destination, at
 * most 50 rows per pass. SyncAdjustment stops early when api_key or token is empty, and otherwise
 * derives the number of passes from NewAdjustmentCount. Each pass reads rows with GetData,
 * serializes each row with its adjustment type, reason and date, and posts the batch with the
 * decrypted token. When the reply's returnCode is "200", updateStockAdjustmentTable sets
 * sync_status to 1 for the pass's ids, and then deleteRecord runs on the table. Replies with any
 * other code, and exceptions, are logged and do not stop the remaining passes.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using RxSolutionSyncApp.config;
using RxSolutionSyncApp.GenericTasks;
using System.Threading.Tasks;

namespace RxSolutionSyncApp.APISyncTasks
{
    class SyncStockAdjustment
    {
        /// <summary>
        /// Used for every log write and for decrypting the stored token.
        /// </summary>
        ModifyLocalSettings service = new ModifyLocalSettings();

        /// <summary>
        /// Runs on a thread-pool thread via Task.Run. Returning from the lambda finishes the task
        /// successfully.
        /// </summary>
        public async Task SyncAdjustment()
        {
            await Task.Run(() =>
            {
                var Base_Url = Config.Default.GATEWAY_URL;
                String facility_code = Config.Default.FACILITY_CODE;
                String sourcesystem = "RxSolution";
                // The exe configuration is reopened on every run, so current values of token and
                // api_key are read.
                var appSettings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                string token = appSettings.AppSettings.Settings["token"].Value;

                //check if API KEY is set
                if (String.IsNullOrEmpty(appSettings.AppSettings.Settings["api_key"].Value)){
                    string message = "WARNING: API KEY NOT ACTIVATED. PLEASE CONTACT ADMINISTRATOR";
                    service.WriteToFile(message);
                    return;
                }

                //check if TOKEN was generated
                if(String.IsNullOrEmpty(token)){
                    string message = "WARNING: ERROR OCCURED WHILE GENERATING TOKEN. PLEASE CONTACT ADMINISTRATOR";
                    service.WriteToFile(message);
                    return;
                }

                // The number of passes is the pending count divided by 50.0, rounded up. For
                // example, 100 rows give exactly 2 passes, while 101 give 2.02, rounded up to 3.
                // The count is read once, and 0 leads to the "no data" log line.
                Double rcount = Math.Ceiling(new NewRecordsCheck().NewAdjustmentCount() / 50.0);
                // Starts at 1 and is incremented on both the normal and the outer-catch paths, so
                // at most rcount passes run.
                int i = 1;
                if (rcount > 0)
                {
                    do
                    {
                        // Errors from the read, serialization or request setup are caught by the
                        // outer catch, printed to the console only, and followed by the next pass.
                        try
                        {
                            List<string> ids = new List<string>();
                            //Getting Stock Adjustment Data
                            // At most 50 rows a pass; once sent they are marked and deleted, so
                            // the next pass takes the next 50.
                            string selectsql = "SELECT TOP 50 [intf_adj_id],[intf_facility_code],[timestamp],[adjustment_type],[adjustment_reason],[adjustment_date],[intf_product_code],[intf_unit_code],[batch_number],[quantity],[expiry_date],[sync_status]" +
                                        " FROM intf_stock_adjustment " +
                                        " WHERE [sync_status] = 0 AND timestamp IS NOT NULL AND adjustment_type IS NOT NULL " +
                                        " AND adjustment_reason IS NOT NULL AND adjustment_date IS NOT NULL AND intf_product_code IS NOT NULL AND batch_number IS NOT NULL";
                            // The filter requires timestamp, adjustment type, reason and date,
                            // product code and batch. It does not require quantity, expiry date or
                            // unit code, so rows missing those are still selected.
                            var data = GetData(selectsql);
                            //Generate sync data
                            var itemlist = new List<string>();
                            for (int d = 0; d < data.Rows.Count; d++)
                            {
                                // This pass's ids are the rows flagged as sent once the gateway
                                // returns "200".
                                ids.Add(Convert.ToString(data.Rows[d]["intf_adj_id"]));

                                #region Converting to array
                                // Because quantity and expiry_date may be missing, their DBNull
                                // values are passed through unchanged, and Json.NET writes them as
                                // null. Otherwise expiry becomes a yyyy-MM-dd string and quantity
                                // an Int32. Adjustment date is sent as yyyy-MM-dd and timestamp as
                                // yyyy-MM-ddTHH:mm:ss.
                                var single = JsonConvert.SerializeObject(new
                                {
                                    src_facility_code = facility_code,
                                    src_system_code = sourcesystem,
                                    src_adjustment_type = (data.Rows[d]["adjustment_type"] == null ? data.Rows[d]["adjustment_type"] : Convert.ToString(data.Rows[d]["adjustment_type"])),
                                    src_adjustment_reason = (data.Rows[d]["adjustment_reason"] == null ? data.Rows[d]["adjustment_reason"] : Convert.ToString(data.Rows[d]["adjustment_reason"])),
                                    src_batch_number = (data.Rows[d]["batch_number"] == null ? data.Rows[d]["batch_number"] : Convert.ToString(data.Rows[d]["batch_number"])),
                                    src_product_code = (data.Rows[d]["intf_product_code"] == null ? data.Rows[d]["intf_product_code"] : Convert.ToString(data.Rows[d]["intf_product_code"])),
                                    src_adjustment_date = (data.Rows[d]["adjustment_date"] == null ? data.Rows[d]["adjustment_date"] : Convert.ToDateTime(data.Rows[d]["adjustment_date"]).ToString("yyyy-MM-dd")),
                                    src_expiry_date = (data.Rows[d]["expiry_date"] is DBNull ? data.Rows[d]["expiry_date"] : Convert.ToDateTime(data.Rows[d]["expiry_date"]).ToString("yyyy-MM-dd")),
                                    src_quantity = (data.Rows[d]["quantity"] is DBNull ? data.Rows[d]["quantity"] : Convert.ToInt32(data.Rows[d]["quantity"])),
                                    src_timestamp = (data.Rows[d]["timestamp"] == null ? data.Rows[d]["timestamp"] : Convert.ToDateTime(data.Rows[d]["timestamp"]).ToString("yyyy-MM-ddTHH:mm:ss")),
                                },
                                Newtonsoft.Json.Formatting.Indented);
                                itemlist.Add(single);
                                #endregion
                            }
                            // The objects are joined into a JSON array. When no row qualifies, the
                            // pass still sends "[]".
                            string dataobject = "[" + String.Join(",", itemlist) + "]";
                            //Sending data
                            string json_synctype = "GENERAL";
                            var decryptedToken = service.Decrypt(token);
                            // The batch is wrapped as
                            // {"required":[{"destination":"stockadjustment","systemroute":"GENERAL","token":"...","items":[...]}]},
                            // with the token decrypted just above for this pass.
                            string requestData = "{\"required\":[{\"destination\":\"stockadjustment\",\"systemroute\":\"" + json_synctype + "\",\"token\":\"" + decryptedToken + "\",\"items\":" + dataobject + "}]}";

                            var client = new RestClient(Base_Url);
                            client.Timeout = -1;
                            var request = new RestRequest(Method.POST);
                            request.AddHeader("Content-Type", "application/json; charset=utf-8");
                            request.AddParameter("application/json", requestData, ParameterType.RequestBody);
                            try
                            {
                                // A reply body that is empty or not JSON makes the deserialization
                                // or the next two reads throw. The inner catch logs the message,
                                // and the pass's rows stay unmarked.
                                IRestResponse response = client.Execute(request);
                                var payload = JsonConvert.DeserializeObject<DictionaryData>(response.Content);
                                var data_saved = payload.Data;
                                var returncode = payload.Code;
                                

                                // The access-denied text in data is checked before the return
                                // code. When it matches, no row is marked or deleted.
                                if (data_saved == "Endpoint Access Denied")
                                {
                                    string message = "INFO: Access Denied - Unable to connect to Remote Server. Please contact Administrator";
                                    service.WriteToFile(message);
                                }
                                else
                                {
     // Success requires the string "200" exactly. Any other code, or a missing one, logs the reply
     // body and keeps the rows at sync_status 0.
     if (returncode == "200")
                                    {
                                        try
                                        {

                                            string message = DateTime.Now.ToString() + ": INFO - Stock Adjustment data Uploaded: ";
                                            service.WriteToFile(message);

                                            // Marking runs before deleteRecord. If it throws, the
                                            // catch below logs the stack trace and the delete does
                                            // not run, although ids already updated stay at 1.
                                            updateStockAdjustmentTable(ids);
                                            //delete records from interface table

                                            new NewRecordsCheck().deleteRecord("[intf_stock_adjustment]");

                                        }
                                        catch (Exception eu)
                                        {
                                            string message = DateTime.Now.ToString() + ": ERROR - " + eu.StackTrace;
                                            service.WriteToFile(message);
                                        }
                                    }
                                    else
                                    {
                                        string message = DateTime.Now.ToString() + ": ERROR - " + response.Content;
                                        service.WriteToFile(message);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Covers the HTTP call and the parsing of the reply. Only the
                                // exception message reaches the log.
                                service.WriteToFile(ex.Message);
                            }

                            i++;
                        }
                        catch (Exception ex)
                        {
                            // Printed to the console rather than logged through service. The
                            // counter still advances so that the loop can end.
                            Console.WriteLine(ex);
                            i++;
                        }
                    } while (i <= rcount);

                }
                else
                {
                    service.WriteToFile("INFO: No Stock Adjustment Data to Synchronize !!!");
                }
            });

        }


        /// <summary>
        /// FECTHING DATA FROM THE SPECIFIED DATABASE
        /// </summary>
        /// <param name="query">SQL Query</param>
        /// <returns></returns>
        private DataTable GetData(string query)
        {
            // Fill opens and closes the connection itself. A new connection is created from the
            // local connection string on each call.
            SqlCommand cmd = new SqlCommand(query);
            using (SqlConnection connection = new SqlConnection(DatabaseConnection.getLocalConnectionString()))
            {
                using (SqlDataAdapter adapter = new SqlDataAdapter())
                {
                    cmd.Connection = connection;
                    adapter.SelectCommand = cmd;
                    using (DataTable table = new DataTable())
                    {
                        adapter.Fill(table);
                        return table;
                    }
                }
            }
        }

        /// <summary>
        /// Sets sync_status to 1 for each id over a single connection. A non-Int32 id stops the
        /// remaining updates, and the error is printed and passed on to the caller.
        /// </summary>
        public void updateStockAdjustmentTable(List<string> ids)
        {
            try
            {
                using SqlConnection con = new SqlConnection(DatabaseConnection.getLocalConnectionString());
                con.Open();
                // Each id gets its own command and commits on its own, since no transaction is
                // involved. An empty list updates nothing but still logs success.
                for (var i = 0; i < ids.Count; ++i)
                {
                    SqlCommand cmd = new SqlCommand("UPDATE [intf_stock_adjustment] SET sync_status = 1 WHERE intf_adj_id = @id", con);

                    var Id = Convert.ToInt32(ids[i]);
                    cmd.Parameters.AddWithValue("@id", Id);

                    cmd.ExecuteNonQuery();
                }
                con.Close();
                string message = "Stock Adjustment Sync Status updated successfully";
                service.WriteToFile(message);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                // Rethrowing preserves the stack trace, so SyncAdjustment can log it and skip the
                // delete.
                throw;
            }
        }

        /// <summary>
        /// Holds the gateway reply. Data is compared with the access-denied text, and Code with
        /// "200".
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
    }
}
