/*
 * Uploads unsent rows from the local intf_facility_order table to the gateway in batches of up to
 * 50. Syncfacilityorder checks the API key and token and works out a page count. For each page it
 * reads unsent rows, turns each one into a JSON item, wraps them in a purchaseorder request and
 * posts it. On a "200" reply, updateFacilityOrderTable sets sync_status to 1 for that batch's IDs
 * and then deleteRecord is called on the table. Other replies are only logged, so those rows still
 * have sync_status 0 and the next pass reads them again. GetData runs each query on a fresh
 * connection.
 */
using Newtonsoft.Json;
using RxSolutionSyncApp.GenericTasks;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using RxSolutionSyncApp.config;
using RestSharp;

namespace RxSolutionSyncApp.APISyncTasks
{
    class SyncFacilityOrder
    {
        public async Task Syncfacilityorder()
        {
            await Task.Run(() =>
            {
                String GATEWAY_URL = Config.Default.GATEWAY_URL;
                // The facility code and the fixed "RxSolution" user name are written into every
                // order item.
                string FACILITY_CODE = Config.Default.FACILITY_CODE;
                string SOFTWARE = "RxSolution";

                Configuration cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                string Tokenfromlocal = cfg.AppSettings.Settings["token"].Value;
                // The API key is checked before the token. A failure on either one logs a warning
                // and ends the task before any database read or post.
                if (string.IsNullOrEmpty(cfg.AppSettings.Settings["api_key"].Value))
                {
                    string err = "WARNING: API KEY NOT ACTIVATED. PLEASE CONTACT ADMINISTRATOR";
                    service.WriteToFile(err);
                    return;
                }
                else if (string.IsNullOrEmpty(Tokenfromlocal))
                {
                    string err = "WARNING: ERROR OCCURED WHILE GENERATING TOKEN. PLEASE CONTACT ADMINISTRATOR";
                    service.WriteToFile(err);
                    return;
                }

                NewRecordsCheck newrecordcheck = new NewRecordsCheck();
                // The page count comes from the number of new orders, with 50 orders per page; for
                // example, 120 orders gives ceiling(2.4) = 3 pages. The query inside the loop reads
                // at most 50 unsent rows; once sent they are marked and deleted, so the next pass
                // reads the next 50.
                decimal Number_Of_Pages = Math.Ceiling(newrecordcheck.NewFacilityOrderCount() / 50M);
                int count = 1;
                // When the count is zero, only a message is logged and nothing is read or sent.
                if (Number_Of_Pages > 0)
                {
                    // count is increased at the end of every pass, and in the catch when an
                    // exception in GetData or in row conversion ends the pass early.
                    while (count <= Number_Of_Pages)
                    {
                        try
                        {
                            // A row is picked only when its sync_status is 0 and its reference,
                            // order number, quantity and product code are all non-null.
                            DataTable result = GetData("SELECT TOP 50 [intf_order_id],[intf_facility_code],[timestamp],[order_date],[intf_product_code],[intf_unit_code],[quantity],[supplier_code],[order_number],[whs_order_ref],[sync_status] FROM intf_facility_order WHERE [sync_status] =0 AND whs_order_ref IS NOT NULL AND order_number IS NOT NULL AND quantity IS NOT NULL AND intf_product_code IS NOT NULL");

                            List<String> orderList = new List<String>();
                            // LocalIds holds this pass's IDs only, so a successful pass marks just
                            // the orders it sent.
                            List<String> LocalIds = new List<String>();

                            // When the query returns no rows, the loop adds nothing and the body
                            // still becomes "[]", which is posted like any other batch.
                            for (int i = 0; i < result.Rows.Count; i++)
                            {
                                LocalIds.Add(Convert.ToString(result.Rows[i]["intf_order_id"]));

                                // Null columns come back as DBNull. The query excludes a null
                                // quantity; a null order_date or timestamp is sent as null.
                                string orderdata = JsonConvert.SerializeObject(new
                                {
                                    facility_code = FACILITY_CODE,
                                    rx_user = SOFTWARE,
                                    product_code = result.Rows[i]["intf_product_code"] == null ? result.Rows[i]["intf_product_code"] : Convert.ToString(result.Rows[i]["intf_product_code"]),
                                    voucher_number = result.Rows[i]["whs_order_ref"] == null ? result.Rows[i]["whs_order_ref"] : Convert.ToString(result.Rows[i]["whs_order_ref"]),
                                    order_number = result.Rows[i]["order_number"] == null ? result.Rows[i]["order_number"] : Convert.ToString(result.Rows[i]["order_number"]),
                                    order_date = result.Rows[i]["order_date"] is DBNull ? result.Rows[i]["order_date"] : Convert.ToDateTime(result.Rows[i]["order_date"]).ToString("yyyy-MM-dd"),
                                    quantity = result.Rows[i]["quantity"] == null ? result.Rows[i]["quantity"] : Convert.ToInt32(result.Rows[i]["quantity"]),
                                    timestamp = result.Rows[i]["timestamp"] is DBNull ? result.Rows[i]["timestamp"] : Convert.ToDateTime(result.Rows[i]["timestamp"]).ToString("yyyy-MM-ddTHH:mm:ss"),

                                }, Formatting.Indented);
                                orderList.Add(orderdata);
                            }
                            // The items are joined into a JSON array. Their indented formatting
                            // makes no difference once the array is parsed.
                            string body = "[" + string.Join(",", orderList) + "]";
                            string systemroute = "GENERAL";
                            // The token is decrypted again on each pass and placed, with the items
                            // array, under a purchaseorder destination.
                            string tokenvalue = service.Decrypt(Tokenfromlocal);
                            string jsondata = "{\"required\":[{\"destination\":\"purchaseorder\",\"systemroute\":\"" + systemroute + "\",\"token\":\"" + tokenvalue + "\",\"items\":" + body + "}]}";

                            var client = new RestClient(GATEWAY_URL);
                            // A Timeout of -1 lets the call wait with no time limit.
                            client.Timeout = -1;
                            var request = new RestRequest(Method.POST);
                            request.AddHeader("Content-Type", "application/json; charset=utf-8");
                            request.AddParameter("application/json", jsondata, ParameterType.RequestBody);

                            try
                            {
                                // An empty or non-JSON reply makes reading Data throw. The inner
                                // catch logs the message, and count still goes up on the next
                                // step.
                                IRestResponse response = client.Execute(request);

                                DictionaryData DeserializedResponse = JsonConvert.DeserializeObject<DictionaryData>(response.Content);
                                string data = DeserializedResponse.Data;
                                String responseCode = DeserializedResponse.Code;

                                if (data == "Endpoint Access Denied")
                                {
                                    String accessDenial = "INFO: Access Denied - Unable to connect to Remote Server. Please contact Administrator";
                                    service.WriteToFile(accessDenial);
                                }
                                else if (responseCode == "200")
                                {
                                    try
                                    {
                                        string success = (DateTime.Now.ToString()) + ": INFO - Facility Order data Uploaded: ";
                                        service.WriteToFile(success);
                                        // Rows are marked first and the delete runs second. If
                                        // marking throws, deleteRecord is skipped and the stack
                                        // trace is logged.
                                        updateFacilityOrderTable(LocalIds);
                                        newrecordcheck.deleteRecord("[intf_facility_order]");
                                    }
                                    catch (Exception e)
                                    {
                                        String description = DateTime.Now.ToString() + ": ERROR - " + e.StackTrace;
                                        service.WriteToFile(description);
                                    }
                                }
                                else
                                {
                                    // For any other code, the raw reply is logged and the batch
                                    // stays unsent, so the next pass reads the same rows.
                                    String ErrorDescription = (DateTime.Now.ToString()) + ": ERROR - " + response.Content;
                                    service.WriteToFile(ErrorDescription);
                                }
                            }
                            catch (Exception ex)
                            {
                                service.WriteToFile(ex.Message);
                            }

                            count++;
                        }
                        catch (Exception e)
                        {
                            // Errors in this outer catch go only to the console, not to the log
                            // file.
                            Console.WriteLine(e);
                            count++;
                        }
                    }
                }
                else
                {
                    service.WriteToFile("INFO: No Stock Status Data to Synchronize !!!");
                }
            });
        }

        /// <summary>
        /// SqlDataAdapter.Fill opens the closed connection itself and closes it when done. The
        /// using blocks dispose the adapter and the connection once Fill returns.
        /// </summary>
        private DataTable GetData(string query)
        {
            var cmd = new SqlCommand(query);

            using (SqlConnection conn = new SqlConnection(DatabaseConnection.getLocalConnectionString()))
            {
                using (var sda = new SqlDataAdapter())
                {
                    cmd.Connection = conn;
                    sda.SelectCommand = cmd;
                    using (var dt = new DataTable())
                    {
                        sda.Fill(dt);
                        return dt;
                    }
                }
            }

        }

        /// <summary>
        /// Each ID gets its own UPDATE on one open connection, with no transaction. IDs updated
        /// before a failure stay at sync_status 1. An empty list opens the connection, updates
        /// nothing and still logs the success message.
        /// </summary>
        public void updateFacilityOrderTable(List<String> ids)
        {

            try
            {
                using SqlConnection con = new SqlConnection(DatabaseConnection.getLocalConnectionString());
                con.Open();

                for (int i = 0; i < ids.Count; i++)
                {
                    // A new command is made for each ID, so @id is added only once per command.
                    SqlCommand cmd = new SqlCommand("UPDATE [intf_facility_order] SET sync_status = 1 WHERE intf_order_id = @id", con);
                    // Every ID must parse as an Int32; a value that does not parse stops the loop,
                    // and the error is printed and passed on to the caller.
                    int id = Convert.ToInt32(ids[i]);

                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
                con.Close();

                String Message = "Facility Order Sync Status updated successfully";
                service.WriteToFile(Message);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // The exception is rethrown so the caller's catch logs it and skips deleteRecord.
                throw;
            }
        }
        private ModifyLocalSettings service = new ModifyLocalSettings();
        /// <summary>
        /// This is the gateway reply shape, the same as CatalogData. Only Data and Code are read,
        /// and Code is compared as the string "200".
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
    }
}
