/*
 * Uploads pending rows of intf_store_stock to the gateway's stockonhand destination, in passes of
 * up to 50 rows. SyncStockStatus checks that api_key and token are set, then derives the number of
 * passes from NewStockCount. On each pass it selects rows through GetData, turns each row into a
 * JSON item, and posts all items together with the decrypted token. When the reply's returnCode is
 * "200", updateStockStatusTable sets sync_status to 1 for that pass's ids, and deleteRecord is
 * then called on the table. Other replies, and any exceptions, are logged, and the next pass runs.
 * StockOnHand and DictionaryData describe an item and the gateway's reply.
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
    class SyncStock
    {
        /// <summary>
        /// All work runs on a thread-pool thread through Task.Run. An early return inside the
        /// lambda completes the task without raising an exception.
        /// </summary>
        public async Task SyncStockStatus()
        {
            await Task.Run(() =>
            {
                var Base_Url = Config.Default.GATEWAY_URL;
                String facility_code = Config.Default.FACILITY_CODE;
                String sourcesystem = "RxSolution";
                // The settings file is reopened on each call, so the most recently stored token
                // and api_key are used.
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

                // This is the pass count, computed as the pending count divided by 50.0 and
                // rounded up. For example, 51 rows give 1.02, rounded up to 2 passes. A count of 0
                // gives 0, which takes the "nothing to synchronize" branch. The count is fixed
                // before the first pass.
                Double rcount = Math.Ceiling(new NewRecordsCheck().NewStockCount() / 50.0);
                // i starts at 1 and is incremented whether a pass succeeds or its outer catch
                // fires, so the loop runs at most rcount times.
                int i = 1;
                if (rcount > 0)
                {
                    do
                    {
                        // The outer catch covers the database read, serialization and request
                        // building. It writes to the console only and then proceeds to the next
                        // pass.
                        try
                        {
                            List<string> ids = new List<string>();

                            // Unlike the pharmacy query, this one has no id-not-null filter. Rows
                            // lacking product, unit, batch, quantity or expiry stay unsent. A pass
                            // takes at most 50 rows; once sent they are marked and deleted, so the
                            // next pass takes the next 50.
                            string selectsql = "SELECT TOP 50 [intf_stock_id],[intf_facility_code],[timestamp],[intf_product_code],[intf_unit_code],[batch_number],[quantity] ,[expiry_date],[sync_status]" +
                                    " FROM intf_store_stock " +
                                    " WHERE [sync_status] = 0 AND intf_product_code IS NOT NULL AND intf_unit_code IS NOT NULL " +
                                    "AND batch_number IS NOT NULL AND quantity IS NOT NULL AND expiry_date IS NOT NULL";
                            var data = GetData(selectsql);
                            //Generate sync data
                            var itemlist = new List<string>();
                            for (int d = 0; d < data.Rows.Count; d++)
                            {
                                // This pass's ids decide which rows are flagged as sent after the
                                // gateway accepts the upload.
                                ids.Add(Convert.ToString(data.Rows[d]["intf_stock_id"]));

                                // Each row is serialized into an indented object using the same
                                // field names as StockOnHand. Expiry is sent as yyyy-MM-dd and
                                // timestamp as yyyy-MM-ddTHH:mm:ss. A DBNull timestamp is left as
                                // DBNull, which Json.NET emits as null.
                                var single = JsonConvert.SerializeObject(new
                                {
                                    src_facility_code = facility_code,
                                    src_system_code = sourcesystem,
                                    src_product_code = (data.Rows[d]["intf_product_code"] == null ? data.Rows[d]["intf_product_code"] : Convert.ToString(data.Rows[d]["intf_product_code"])),
                                    src_batch_number = (data.Rows[d]["batch_number"] == null ? data.Rows[d]["batch_number"] : Convert.ToString(data.Rows[d]["batch_number"])),
                                    src_expiry_date = (data.Rows[d]["expiry_date"] == null ? data.Rows[d]["expiry_date"] : Convert.ToDateTime(data.Rows[d]["expiry_date"]).ToString("yyyy-MM-dd")),
                                    src_quantity = (data.Rows[d]["quantity"] == null ? data.Rows[d]["quantity"] : Convert.ToInt32(data.Rows[d]["quantity"])),
                                    src_timestamp = (data.Rows[d]["timestamp"] is DBNull ? data.Rows[d]["timestamp"] : Convert.ToDateTime(data.Rows[d]["timestamp"]).ToString("yyyy-MM-ddTHH:mm:ss")),
                                },
                                Newtonsoft.Json.Formatting.Indented);
                                itemlist.Add(single);
                            }
                            // Builds the items array by joining the objects with commas inside
                            // brackets. A pass with no qualifying rows still sends "[]".
                            string dataobject = "[" + String.Join(",", itemlist) + "]";
                            string json_synctype = "GENERAL";
                            // The stored token is passed through Decrypt before it is placed in
                            // the body, once per pass.
                            var decryptedToken = service.Decrypt(token);
                            // The body wraps the array as
                            // {"required":[{"destination":"stockonhand","systemroute":"GENERAL","token":"...","items":[...]}]}.
                            // Only the destination differs from the pharmacy stock upload.
                            string requestData = "{\"required\":[{\"destination\":\"stockonhand\",\"systemroute\":\"" + json_synctype + "\",\"token\":\"" + decryptedToken + "\",\"items\":" + dataobject + "}]}";

                            var client = new RestClient(Base_Url);
                            client.Timeout = -1;
                            var request = new RestRequest(Method.POST);
                            request.AddHeader("Content-Type", "application/json; charset=utf-8");
                            request.AddParameter("application/json", requestData, ParameterType.RequestBody);
                            try
                            {                                
                                // An empty or non-JSON reply makes the deserialization or the
                                // following property reads throw. That lands in the inner catch
                                // below, and the rows stay unmarked.
                                IRestResponse response = client.Execute(request);
                                var payload = JsonConvert.DeserializeObject<DictionaryData>(response.Content);
                                var data_saved = payload.Data;
                                var returncode = payload.Code;
                                // The denial text in data is checked first. When it matches, the
                                // return code is ignored and the rows are neither marked nor
                                // deleted.
                                if (data_saved == "Endpoint Access Denied")
                                {
                                    string message = "INFO: Access Denied - Unable to connect to Remote Server. Please contact Administrator";
                                    service.WriteToFile(message);
                                }
                                else
                                {
    // The code is a string, so only the exact text "200" counts as success. Anything else logs the
    // whole reply body and leaves the rows pending.
    if (returncode == "200")
                                    {
                                        try
                                        {
                                            //update sync status
                                            string message = DateTime.Now.ToString() + ": INFO - Stock Status data Uploaded: ";
                                            service.WriteToFile(message);

                                            // The ids are marked before deleteRecord is called. An
                                            // exception from marking jumps to the catch below,
                                            // which logs only the stack trace, and the delete is
                                            // skipped. Updates already run by then stay in place.
                                            updateStockStatusTable(ids);
                                            //delete records from interface table

                                            new NewRecordsCheck().deleteRecord("[intf_store_stock]");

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
                                // Logs only the message of any exception raised by the request or
                                // by reading the reply, then moves on to the next pass.
                                service.WriteToFile(ex.Message);
                            }

                            i++;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex);
                            i++;
                        }
                    } while (i <= rcount);

                }
                else
                {
                    service.WriteToFile("INFO: No Stock Status Data to Synchronize !!!");
                }
            });

        }

        /// <summary>
        /// Describes one stock item with the same property names that the anonymous objects in
        /// SyncStockStatus serialize. Here src_quantity is an int.
        /// </summary>
        public class StockOnHand
        {
            public string src_system_code { set; get; }
            public string src_facility_code { set; get; }
            public string src_timestamp { set; get; }
            public string src_product_code { set; get; }
            public string src_batch_number { set; get; }
            public int src_quantity { set; get; }
            public string src_expiry_date { set; get; }
        }

        /// <summary>
        /// Declared after the methods, but it is still initialized when the object is constructed.
        /// Logging and token decryption go through it.
        /// </summary>
        private ModifyLocalSettings service = new ModifyLocalSettings();

        /// <summary>
        /// FECTHING DATA FROM THE SPECIFIED DATABASE
        /// </summary>
        /// <param name="query">SQL Query</param>
        /// <returns></returns>
        private DataTable GetData(string query)
        {
            // The adapter's Fill opens the connection when it is closed and closes it again
            // afterwards. The connection string is read from DatabaseConnection on each call.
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
        /// Marks each listed id as sent over a single connection. Ids must parse as Int32; if one
        /// fails, the updates after it are skipped and the error is printed and passed on to the
        /// caller.
        /// </summary>
        public void updateStockStatusTable(List<string> ids)
        {
            try
            {
                using SqlConnection con = new SqlConnection(DatabaseConnection.getLocalConnectionString());
                con.Open();
                // One UPDATE runs per id, each with its own command and parameter, and each
                // commits separately since no transaction wraps them. An empty list logs success
                // without updating anything.
                for (var i = 0; i < ids.Count; ++i)
                {
                    SqlCommand cmd = new SqlCommand("UPDATE [intf_store_stock] SET sync_status = 1 WHERE intf_stock_id = @id", con);

                    var Id = Convert.ToInt32(ids[i]);
                    cmd.Parameters.AddWithValue("@id", Id);

                    cmd.ExecuteNonQuery();
                }
                con.Close();
                string message = "Stock Product Sync Status updated successfully";
                service.WriteToFile(message);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                // Rethrows with the original stack so that SyncStockStatus logs the failure and
                // skips deleting the table's rows.
                throw;
            }
        }

        /// <summary>
        /// Target type for the gateway reply. The "data" value is compared against the
        /// access-denied text, and "returnCode" against "200".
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
