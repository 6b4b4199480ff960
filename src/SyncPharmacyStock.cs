/*
 * Uploads pending rows of intf_pharmacy_stock to the gateway at Config.Default.GATEWAY_URL, in
 * passes of up to 50 rows. Syncpharmacystock first checks the api_key and token settings, then
 * derives the number of passes from NewPharmacyStockCount. On each pass it reads rows through
 * GetData, serializes each row into an item object, and wraps the items and the decrypted token in
 * a JSON body that it posts. Only a reply whose returnCode is "200" leads to
 * updatePharmacyStockTable marking that pass's ids, followed by deleteRecord on the table. Every
 * other outcome is written to the log, and the loop moves on to the next pass.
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
    class SyncPharmacyStock
    {
        /// <summary>
        /// Shared by every method here. All log lines go through its WriteToFile, and the stored
        /// token goes through its Decrypt before each upload.
        /// </summary>
        ModifyLocalSettings service = new ModifyLocalSettings();
        /// <summary>
        /// The whole sync runs inside Task.Run, so a caller that awaits it regains control while
        /// the database reads and blocking HTTP calls run on a thread-pool thread. A return from
        /// inside the lambda ends the task normally, without an exception.
        /// </summary>
        public async Task Syncpharmacystock()
        {
            await Task.Run(() =>
            {
                var Base_Url = Config.Default.GATEWAY_URL;
                String facility_code = Config.Default.FACILITY_CODE;
                String sourcesystem = "RxSolution";
                // The exe configuration is opened again on every run, so a token or api_key
                // written to the settings file since the last run is picked up here.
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
                // This is the number of passes, rounded up so that a partial batch gets its own
                // pass. For example, 120 pending rows give 120 / 50.0 = 2.4, rounded up to 3
                // passes. Zero rows give 0, and the else branch logs that there is nothing to
                // send. The count is taken once, before any upload, and is not refreshed between
                // passes.
                Double rcount = Math.Ceiling(new NewRecordsCheck().NewPharmacyStockCount() / 50.0);
                // The pass counter runs from 1 to rcount. It is advanced both at the end of a
                // normal pass and in the outer catch, so a pass that keeps failing still lets the
                // loop finish.
                int i = 1;
                if (rcount > 0)
                {
                    do
                    {
                        // Failures while reading rows, serializing or building the request reach
                        // the outer catch. That catch prints to the console instead of the log
                        // file and then moves on to the next pass.
                        try
                        {
                            List<string> ids = new List<string>();
                            // Rows missing any field the gateway needs are left out, so they stay
                            // unsent with sync_status 0. A pass takes at most 50 rows; once sent
                            // they are marked and deleted, so the next pass takes the next 50.
                            string selectsql = "SELECT TOP 50 [intf_pharm_stock_id],[intf_facility_code],[timestamp],[intf_product_code],[intf_unit_code],[batch_number],[quantity],[expiry_date],[sync_status]" +
                                        " FROM intf_pharmacy_stock " +
                                        " WHERE [sync_status] =0 AND intf_pharm_stock_id IS NOT NULL AND intf_product_code IS NOT NULL AND intf_unit_code IS NOT NULL " +
                                        " AND batch_number IS NOT NULL AND quantity IS NOT NULL AND expiry_date IS NOT NULL";
                            var data = GetData(selectsql);
                            //Generate sync data
                            var itemlist = new List<string>();
                            for (int d = 0; d < data.Rows.Count; d++)
                            {
                                // This pass's ids are collected here because these are the rows
                                // later marked as sent once the gateway accepts the upload.
                                ids.Add(Convert.ToString(data.Rows[d]["intf_pharm_stock_id"]));

                                // Each row becomes its own indented JSON object. Expiry is
                                // formatted as yyyy-MM-dd and timestamp as yyyy-MM-ddTHH:mm:ss. A
                                // DBNull timestamp is passed through unchanged, and Json.NET
                                // writes it as null. Quantity is converted to Int32 before
                                // serializing.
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
                            // Joins the objects into one JSON array text; two rows give
                            // "[{...},{...}]". If the filter leaves no rows on a pass, an empty
                            // array "[]" is still posted.
                            string dataobject = "[" + String.Join(",", itemlist) + "]";
                            string json_synctype = "GENERAL";
                            // The token is decrypted once per pass, just before it is embedded in
                            // the body.
                            var decryptedToken = service.Decrypt(token);
                            // The body holds one entry under "required", carrying destination
                            // pharmacystock, route GENERAL, the decrypted token and the items
                            // array. Its shape is
                            // {"required":[{"destination":"pharmacystock","systemroute":"GENERAL","token":"...","items":[...]}]}.
                            string requestData = "{\"required\":[{\"destination\":\"pharmacystock\",\"systemroute\":\"" + json_synctype + "\",\"token\":\"" + decryptedToken + "\",\"items\":" + dataobject + "}]}";

                            var client = new RestClient(Base_Url);
                            client.Timeout = -1;
                            var request = new RestRequest(Method.POST);
                            request.AddHeader("Content-Type", "application/json; charset=utf-8");
                            // The prebuilt string is sent as the raw request body with the
                            // application/json content type.
                            request.AddParameter("application/json", requestData, ParameterType.RequestBody);
                            try
                            {                                
                                // If the reply body is empty or not JSON, either this
                                // deserialization or the property reads below throw. The inner
                                // catch then logs the exception message, and nothing is marked as
                                // sent.
                                IRestResponse response = client.Execute(request);
                                var payload = JsonConvert.DeserializeObject<DictionaryData>(response.Content);
                                var data_saved = payload.Data;
                                var returncode = payload.Code;
                                // A denial is recognized by the data text alone, before the return
                                // code is examined. In that case no row is marked or deleted.
                                if (data_saved == "Endpoint Access Denied")
                                {
                                    string message = "INFO: Access Denied - Unable to connect to Remote Server. Please contact Administrator";
                                    service.WriteToFile(message);
                                }
                                else
                                {
    // returnCode is compared as the string "200". Any other value, including a missing one, logs
    // the raw reply body and leaves the pass's rows at sync_status 0 for a later run.
    if (returncode == "200")
                                    {
                                        try
                                        {
                                            //update sync status
                                            string message = DateTime.Now.ToString() + ": INFO - Pharmacy Stock data Uploaded: ";
                                            service.WriteToFile(message);

                                            // Marking has to happen before deleteRecord. If
                                            // marking throws, the catch below logs the stack trace
                                            // and deleteRecord is skipped, but ids already updated
                                            // keep sync_status 1.
                                            updatePharmacyStockTable(ids);
                                            //delete records from interface table

                                            new NewRecordsCheck().deleteRecord("[intf_pharmacy_stock]");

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
                                // Catches failures from the HTTP call and from parsing the reply
                                // for this pass. Only ex.Message is logged, not the stack trace.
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
                    service.WriteToFile("INFO: No Pharmacy Stock Data to Synchronize !!!");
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
            // Fill opens the closed connection itself and closes it again after reading, so no
            // explicit Open is needed. A fresh connection string is fetched on every call.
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
        /// Marks each listed id as sent, using one open connection for the whole list. Each id must
        /// parse as an Int32; a bad id stops the remaining updates, and the error is printed and
        /// passed on to the caller.
        /// </summary>
        public void updatePharmacyStockTable(List<string> ids)
        {
            try
            {
                using SqlConnection con = new SqlConnection(DatabaseConnection.getLocalConnectionString());
                con.Open();
                // A new command is built for each id. Each UPDATE commits on its own because no
                // transaction is used. An empty list still opens and closes the connection and
                // logs success.
                for (var i = 0; i < ids.Count; ++i)
                {
                    SqlCommand cmd = new SqlCommand("UPDATE [intf_pharmacy_stock] SET sync_status = 1 WHERE intf_pharm_stock_id = @id", con);
                    
                    var Id = Convert.ToInt32(ids[i]);
                    cmd.Parameters.AddWithValue("@id", Id);

                    cmd.ExecuteNonQuery();
                }
                con.Close();
                string message = "Pharmacy Stock Sync Status updated successfully";
                service.WriteToFile(message);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                // A bare throw keeps the original stack, so the caller's catch can log it and skip
                // the delete step.
                throw;
            }
        }
        /// <summary>
        /// Maps the gateway's JSON reply. The "data" value is checked for the access-denied text,
        /// and "returnCode" is compared with "200".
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
