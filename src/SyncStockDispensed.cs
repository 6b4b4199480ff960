/*
 * Uploads pending rows from the local intf_stock_dispensed table to a remote gateway, at most 50
 * per request. Syncstockdispense stops early unless an API key and a stored token are set, sizes
 * the loop from NewDispensedCount, and on each pass loads rows through GetData, turns each into a
 * JSON item and posts them inside one envelope. When the gateway answers with return code "200",
 * updateStockDispensedTable sets sync_status to 1 for that pass's ids, and only then is
 * deleteRecord called on the table. Progress and replies go to the log through the shared service
 * field, while exceptions from building a batch go to the console.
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
    class SyncStockDispensed
    {

        /// <summary>
        /// The body runs on a thread-pool thread through Task.Run so the caller can await it
        /// without blocking. Exceptions raised inside the loop are caught there, but those from the
        /// setup steps before it reach the awaiting caller.
        /// </summary>
        public async Task Syncstockdispense()
        {
            await Task.Run(() =>
            {

                string GATEWAY_URL = Config.Default.GATEWAY_URL;
                string FACILITY_CODE = Config.Default.FACILITY_CODE;
                string SOFTWARE = "RxSolution";

                // The executable's configuration file is opened on every call, so the token and
                // api_key are read fresh each run rather than cached.
                Configuration configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                string storedtoken = configFile.AppSettings.Settings["token"].Value;
                string error;

                if (string.IsNullOrEmpty(configFile.AppSettings.Settings["api_key"].Value))
                {
                    error = "WARNING: API KEY NOT ACTIVATED. PLEASE CONTACT ADMINISTRATOR";
                    service.WriteToFile(error);
                    return;
                }

                if (string.IsNullOrEmpty(storedtoken))
                {
                    error = "WARNING: ERROR OCCURED WHILE GENERATING TOKEN. PLEASE CONTACT ADMINISTRATOR";
                    service.WriteToFile(error);
                    return;
                }
		
                NewRecordsCheck newRecords = new NewRecordsCheck();
		
                // The number of passes is the pending count divided by the batch size and rounded
                // up: 120 pending rows give 120 / 50.0 = 2.4, so 3 passes. A count of 0 gives 0,
                // and the method logs and returns below.
                int pages = (int)Math.Ceiling(newRecords.NewDispensedCount() / 50.0);
                int page = 1;
		
                if (pages <= 0)
                {
                    service.WriteToFile("INFO: No Stock Dispensed Data to Synchronize !!!");
                    return;
                }

                // A do-while runs its body at least once, which is fine here only because the
                // pages <= 0 case has already returned.
                do
                {
                    try
                    {

                        // Each pass reads at most 50 rows still at sync_status 0; once sent they
                        // are marked and deleted, so the next pass reads the next 50.
                        DataTable stockDispensed = GetData("SELECT TOP 50 [intf_disp_id],[intf_facility_code],[timestamp],[dispense_date],[intf_product_code],[intf_unit_code],[batch_number],[quantity],[patient_code],[expiry_date],[sync_status] FROM intf_stock_dispensed WHERE [sync_status] = 0");

                        var allIndividualStockDispensedListJsonStrings = new List<String>();
                        var allIds = new List<String>();

                        for (int g = 0; g < stockDispensed.Rows.Count; g++)
                        {
                            // allIds holds this pass's ids only, so a successful pass marks just
                            // the rows it sent.
                            allIds.Add(Convert.ToString(stockDispensed.Rows[g]["intf_disp_id"]));

                            // A missing date or quantity comes back as DBNull and is sent as null;
                            // a missing text value is converted to an empty string.
                            var jsonobj = new
                            {
                                FacilityCode = FACILITY_CODE,
                                Source = SOFTWARE,
                                ProductCode = (stockDispensed.Rows[g]["intf_product_code"] == null) ? stockDispensed.Rows[g]["intf_product_code"] :
                                    Convert.ToString(stockDispensed.Rows[g]["intf_product_code"]),
                                DispenseDate = (stockDispensed.Rows[g]["dispense_date"] is DBNull) ? stockDispensed.Rows[g]["dispense_date"] :
                                    Convert.ToDateTime(stockDispensed.Rows[g]["dispense_date"]).ToString("yyyy-MM-dd"),
                                PatientCode = (stockDispensed.Rows[g]["patient_code"] == null) ? stockDispensed.Rows[g]["patient_code"] :
                                    Convert.ToString(stockDispensed.Rows[g]["patient_code"]),
                                BatchCode = (stockDispensed.Rows[g]["batch_number"] == null) ? stockDispensed.Rows[g]["batch_number"] :
                                    Convert.ToString(stockDispensed.Rows[g]["batch_number"]),
                                Quantity = (stockDispensed.Rows[g]["quantity"] is DBNull) ? stockDispensed.Rows[g]["quantity"] :
                                    Convert.ToInt32(stockDispensed.Rows[g]["quantity"]),
                                Timestamp = (stockDispensed.Rows[g]["timestamp"] is DBNull) ? stockDispensed.Rows[g]["timestamp"] :
                                    Convert.ToDateTime(stockDispensed.Rows[g]["timestamp"]).ToString("yyyy-MM-ddTHH:mm:ss"),
                                ExpiryDate = (stockDispensed.Rows[g]["expiry_date"] is DBNull) ? stockDispensed.Rows[g]["expiry_date"] :
                                    Convert.ToDateTime(stockDispensed.Rows[g]["expiry_date"]).ToString("yyyy-MM-dd"),

                            };

                            string stockList = JsonConvert.SerializeObject(jsonobj, Formatting.Indented);
                            allIndividualStockDispensedListJsonStrings.Add(stockList);

                        }

                        // With rows A and B the items become "[{...A},{...B}]". A pass that reads
                        // no rows still sends "[]".
                        string allJoinedStockDispensedJsonStrings = "[" + String.Join(",", allIndividualStockDispensedListJsonStrings) + "]";

                        string systemroute = "GENERAL";
                        string decryptedToken = service.Decrypt(storedtoken);

                        // The envelope holds one entry under "required", naming destination
                        // "stockdispensed", route "GENERAL", the decrypted token and the items
                        // array. It is joined as plain text, so items must already be valid JSON.
                        string json = "{\"required\":[{\"destination\":\"stockdispensed\",\"systemroute\":\"" + systemroute + "\",\"token\":\"" + decryptedToken + "\",\"items\":" + allJoinedStockDispensedJsonStrings + "}]}";

                        RestClient client = new RestClient(GATEWAY_URL);
                        client.Timeout = -1;
                        var request = new RestRequest(Method.POST);
                        request.AddHeader("Content-Type", "application/json; charset=utf-8");
                        request.AddParameter("application/json", json, ParameterType.RequestBody);

                        try
                        {
                            // Any failure in sending or in reading the reply, such as a body that
                            // is not the expected JSON object, ends in the catch below. That catch
                            // logs only the message, and no rows are marked.
                            IRestResponse response = client.Execute(request);

                            DictionaryData dictObj = JsonConvert.DeserializeObject<DictionaryData>(response.Content);
                            string returnData = dictObj.Data;
                            string code = dictObj.Code;

                            // The access-denied text is tested before the return code, so such a
                            // reply is logged as a denial whatever its code.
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
                                    string success = DateTime.Now.ToString() + ": INFO - Stock Dispensed data Uploaded: ";
                                    service.WriteToFile(success);

                                    // Marking runs before deleteRecord, so if
                                    // updateStockDispensedTable throws, deleteRecord is skipped
                                    // for this pass and the stack trace is logged instead.
                                    updateStockDispensedTable(allIds);
                                    newRecords.deleteRecord("[intf_stock_dispensed]");
                                }
                                catch (Exception e)
                                {
                                    string rError = DateTime.Now.ToString() + ": ERROR - " + e.StackTrace;
                                    service.WriteToFile(rError);
                                }
                            }
                            else
                            {
                                // Any other return code logs the raw reply body and leaves the
                                // pass's rows at sync_status 0.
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
                        // Failures while reading or building the batch land here and are printed
                        // to the console, not written to the log file.
                        Console.WriteLine(ex);
                        page++;
                    }

                } while (page <= pages);

            });
        }
        /// <summary>
        /// Runs the given SELECT and returns the rows as a DataTable. Fill opens and closes the
        /// connection itself, so no explicit Open is needed.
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
        /// Sets sync_status to 1 for each id over one open connection, issuing one parameterized
        /// UPDATE per id. The updates are not wrapped in a transaction, so ids handled before a
        /// failure stay marked.
        /// </summary>
        public void updateStockDispensedTable(List<string> ids)
        {
            try
            {
                using SqlConnection conn = new SqlConnection(config.DatabaseConnection.getLocalConnectionString());
                conn.Open();
                for (int i = 0; i < ids.Count; i++)
                {
                    SqlCommand command = new SqlCommand("UPDATE [intf_stock_dispensed] SET sync_status = 1 WHERE intf_disp_id = @id", conn);

                    // Ids arrive as strings from the DataTable and are parsed back to int. A value
                    // that is not a whole number throws FormatException and stops the loop.
                    int id = Convert.ToInt32(ids[i]);

                    command.Parameters.AddWithValue("@id", id);

                    command.ExecuteNonQuery();
                }
                conn.Close();

                string txtLogs = "Stock Dispensed Sync Status updated successfully";
                service.WriteToFile(txtLogs);
            }
            catch (Exception ex)
            {
                // The exception is printed and rethrown, so the caller's catch logs its stack
                // trace and skips deleteRecord.
                Console.WriteLine(ex);
                throw;
            }
        }
        /// <summary>
        /// Shape of the gateway reply. "data" carries text such as the access-denied message, and
        /// "returnCode" is kept as a string, so success is tested against "200" as text.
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
