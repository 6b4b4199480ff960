/*
 * Uploads pending stock return rows from the local SQL table `intf_stock_return` to the configured
 * gateway in batches of up to 50. Syncstockreturned first checks the stored api_key and token
 * settings, then works out how many batches to run from the pending count. For each batch it reads
 * the rows with GetData and turns each row into a JSON item. It then posts them in one request. A
 * response whose returnCode is "200" leads to updateStockReturnTable and then the record cleanup.
 * The shared `service` field writes every log message and decrypts the token.
 */
using Newtonsoft.Json;
using RestSharp;
using RxSolutionSyncApp.config;
using RxSolutionSyncApp.GenericTasks;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace RxSolutionSyncApp.APISyncTasks
{
    class SyncStockReturn
    {
        /// <summary>
        /// Runs all of its work inside Task.Run, so the database reads, the HTTP calls and the
        /// updates happen on a pool thread, and the returned task finishes once every pass has run.
        /// </summary>
        public async Task Syncstockreturned()
        {
            await Task.Run(() =>
            {
                var url = Config.Default.GATEWAY_URL;
                var FacilityCode = Config.Default.FACILITY_CODE;
                var application = "RxSolution";
                // Both settings come from the executable's own config file; api_key is checked
                // before token, so a missing key is reported even when the token is also empty.
                Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var tokenValue = configuration.AppSettings.Settings["token"].Value;
                if (string.IsNullOrEmpty(configuration.AppSettings.Settings["api_key"].Value))
                {
                    var errorMessage = "WARNING: API KEY NOT ACTIVATED. PLEASE CONTACT ADMINISTRATOR";
                    service.WriteToFile(errorMessage);
                    return;

                }
                else if (string.IsNullOrEmpty(tokenValue))
                {
                    var errorMessage = "WARNING: ERROR OCCURED WHILE GENERATING TOKEN. PLEASE CONTACT ADMINISTRATOR";
                    service.WriteToFile(errorMessage);
                    return;
                }
                // The count is cast to decimal so the division keeps its fraction: 120 pending
                // rows give 120/50 = 2.4, rounded up to 3 passes, where integer division would
                // give 2 and leave 20 rows behind; a count of 0 gives 0 passes and the method
                // returns here.
                var pages = (int)Math.Ceiling((decimal)new NewRecordsCheck().NewReturnCount() / 50);
                var page = 1;
                if (pages <= 0)
                {
                    service.WriteToFile("INFO: No Stock Return Data to Synchronize !!!");
                    return;
                }
                do
                {
                    try
                    {
                        // Each pass reads and posts at most 50 rows still at sync_status 0; the
                        // rows of a pass that succeeds are marked and deleted, so the next pass
                        // reads the next 50.
                        DataTable returndataTable = GetData("SELECT TOP 50 [intf_return_id],[intf_facility_code],[timestamp],[return_number],[return_date],[intf_product_code],[batch_number],[intf_unit_code],[quantity],[expiry_date],[sync_status] FROM [intf_stock_return] WHERE [sync_status] = 0");
                        List<string> rows = new List<string>();
                        List<String> returnids = new List<string>();

                        for (int x = 0; x < returndataTable.Rows.Count; x++)
                        {
                            // returnids holds this pass's ids only, so a successful pass marks
                            // just the rows it sent.
                            returnids.Add(Convert.ToString(returndataTable.Rows[x]["intf_return_id"]));
                            // Each column that holds DBNull is passed through as DBNull.Value, and
                            // every other value is converted. Dates become "yyyy-MM-dd", the
                            // timestamp keeps its time as "yyyy-MM-ddTHH:mm:ss" and quantity
                            // becomes an int.
                            var row = JsonConvert.SerializeObject(new
                            {
                                facilityCode = FacilityCode,
                                application = application,
                                entryNumber = returndataTable.Rows[x]["return_number"] == DBNull.Value ? returndataTable.Rows[x]["return_number"] : Convert.ToString(returndataTable.Rows[x]["return_number"]),
                                entryDate = returndataTable.Rows[x]["return_date"] == DBNull.Value ? returndataTable.Rows[x]["return_date"] : Convert.ToDateTime(returndataTable.Rows[x]["return_date"]).ToString("yyyy-MM-dd"),
                                itemCode = returndataTable.Rows[x]["intf_product_code"] == DBNull.Value ? returndataTable.Rows[x]["intf_product_code"] : Convert.ToString(returndataTable.Rows[x]["intf_product_code"]),
                                batchNumber = returndataTable.Rows[x]["batch_number"] == DBNull.Value ? returndataTable.Rows[x]["batch_number"] : Convert.ToString(returndataTable.Rows[x]["batch_number"]),
                                unitCode = returndataTable.Rows[x]["intf_unit_code"] == DBNull.Value ? returndataTable.Rows[x]["intf_unit_code"] : Convert.ToString(returndataTable.Rows[x]["intf_unit_code"]),
                                quantity = returndataTable.Rows[x]["quantity"] == DBNull.Value ? returndataTable.Rows[x]["quantity"] : Convert.ToInt32(returndataTable.Rows[x]["quantity"]),
                                timestamp = returndataTable.Rows[x]["timestamp"] == DBNull.Value ? returndataTable.Rows[x]["timestamp"] : Convert.ToDateTime(returndataTable.Rows[x]["timestamp"]).ToString("yyyy-MM-ddTHH:mm:ss"),
                            }, Newtonsoft.Json.Formatting.Indented);
                            rows.Add(row);
                        }

                        // The serialized objects are joined by hand into a JSON array; a pass that
                        // read no rows still builds "[]" and posts it.
                        var items = @"[" + string.Join(",", rows) + @"]";

                        var systemroute = "GENERAL";
                        // The stored token is decrypted again on every pass and sent in the
                        // request body, not in a header.
                        var token = service.Decrypt(tokenValue);
                        // Produces
                        // {"required":[{"destination":"stockreturn","systemroute":"GENERAL","token":"…","items":[…]}]}
                        // by string concatenation, with items inserted as the already-built array
                        // text.
                        var body = @"{""required"":[{""destination"":"+ @"""stockreturn""" + "," + @"""systemroute"":" + @"""" + systemroute + @"""" + "," +
                                                                                         @"""token"":" + @"""" + token + @"""" + "," + @"""items"":" + items + @"}]}";

                        var client = new RestClient(url);
                        client.Timeout = -1;
                        var request = new RestRequest(Method.POST);
                        request.AddHeader("Content-Type", "application/json; charset=utf-8");
                        request.AddParameter("application/json", body, ParameterType.RequestBody);
                        
                        try
                        {
                            // Any exception from the call, the deserialization or reading the
                            // result fields is caught by the handler below, which logs only its
                            // message. In that case no rows are marked.
                            IRestResponse response = client.Execute(request);

                            DictionaryData dictionarydata = JsonConvert.DeserializeObject<DictionaryData>(response.Content);
                            var returnData = dictionarydata.Data;
                            var code = dictionarydata.Code;
                            // The access-denied text in data is tested before the return code, so
                            // such a response is never treated as a success.
                            if (returnData == "Endpoint Access Denied")
                            {
                                var errorMessage = "INFO: Access Denied - Unable to connect to Remote Server. Please contact Administrator";
                                service.WriteToFile(errorMessage);
                            }
                            else if (code == "200")
                            {
                                try
                                {
                                    var logmessage = DateTime.Now.ToString() + ": INFO - Stock Return data Uploaded: "; 
                                    service.WriteToFile(logmessage);
                                    // Rows are marked synchronized before cleanup so the delete
                                    // step can act on them; if marking fails the error reaches the
                                    // catch below, and cleanup is skipped.
                                    this.updateStockReturnTable(returnids);

                                    // The cleanup is given the table name and runs only after
                                    // every id of this pass has been marked.
                                    new NewRecordsCheck().deleteRecord("[intf_stock_return]");
                                }
                                catch (Exception e)
                                {
                                    var logmessage = DateTime.Now.ToString() + ": ERROR - " + e.StackTrace;
                                    service.WriteToFile(logmessage);
                                }
                            }
                            else
                            {
                                // Any other return code logs the raw response body; the rows keep
                                // sync_status 0, so the next pass reads the same rows again.
                                var logmessage = DateTime.Now.ToString() + ": ERROR - " + response.Content;
                                service.WriteToFile(logmessage);
                            }




                        }
                        catch (Exception ex)
                        {
                            service.WriteToFile(ex.Message);
                        }

                        // The counter advances whether the post succeeded or not, so the loop
                        // always ends after the counted number of passes.
                        page++;
                    }
                    catch (Exception e)
                    {
                        // This outer handler catches failures outside the request, such as the
                        // query in GetData. It writes them to the console rather than the log file
                        // and still advances the counter.
                        Console.WriteLine(e);
                        page++;
                    }
                }
                while (page <= pages);
            });
        }
        /// <summary>
        /// Runs the query text as given, with no parameters. SqlDataAdapter.Fill opens the
        /// connection itself when it is closed and closes it again afterwards, which is why no Open
        /// call appears here.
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
                        sda.Fill(dt);
                        return dt;
                    }
                }
            }
        }
        /// <summary>
        /// Takes the return ids as strings and parses each as an int; a non-numeric id throws and
        /// stops the remaining updates, and the error is printed and passed on to the caller.
        /// </summary>
        public void updateStockReturnTable(List<String> ids)
        {
            try
            {
                using SqlConnection conn = new SqlConnection(DatabaseConnection.getLocalConnectionString());
                // One connection serves every update in the list; an empty list runs no update but
                // still logs the success message.
                conn.Open();

                for (int i = 0; i < ids.Count; i++)
                {
                    // Each id gets its own parameterized UPDATE, so ids already updated stay at
                    // sync_status 1 if a later one fails.
                    SqlCommand cmd = new SqlCommand("UPDATE [intf_stock_return] SET sync_status = 1 WHERE intf_return_id = @id", conn);
                    var id = Convert.ToInt32(ids[i]);
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
                conn.Close();
                var message = "Stock Returns Sync Status updated successfully";
                service.WriteToFile(message);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // The bare throw passes the original exception on with its stack trace to the
                // caller's catch, which then skips the cleanup.
                throw;
            }
        }
        /// <summary>
        /// Shared by every method here for writing the log file and, in the sync loop, for
        /// decrypting the token.
        /// </summary>
        ModifyLocalSettings service = new ModifyLocalSettings();
        /// <summary>
        /// Maps the gateway's JSON reply: data carries the payload or the access-denied text, and
        /// returnCode is read as a string.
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
