/*
 * Uploads rows of the local intf_conn_status table to the gateway in passes of up to 50, following
 * the same steps as the other sync classes. Syncinternetstatus checks the stored API key and
 * token, then sizes the loop from NewInternetStatusCount. Each pass reads unsynced rows through
 * GetData and posts them with destination "internetstatus"; on a returnCode of "200" it marks them
 * through updateInternetStatusTable, then calls deleteRecord. Its query filters only on
 * sync_status.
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
    class SyncInternetStatus
    {
        /// <summary>
        /// Shared by the loop and updateInternetStatusTable for WriteToFile and Decrypt calls.
        /// </summary>
        ModifyLocalSettings service = new ModifyLocalSettings();
        public async Task Syncinternetstatus()
        {
            // Runs on a thread-pool thread. The awaited task finishes once the last pass is done
            // or an early return ends the lambda.
            await Task.Run(() => {
                /* Fetch Application configs. */
                string gateway_url = Config.Default.GATEWAY_URL;
                string facilityCode = Config.Default.FACILITY_CODE;
                string sourceOfData = "RxSolution";

                /* Fetch Stored Settings. */
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // Both appSettings keys must be present. A missing key makes the indexer return
                // null, and reading Value then throws outside any try, faulting the task.
                string generatedToken = config.AppSettings.Settings["token"].Value;
                var APIKey = config.AppSettings.Settings["api_key"].Value;
                // The API key is tested first, so an empty key hides the token warning.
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
                        int Records = newRecords.NewInternetStatusCount();
                        // The number of passes rounds up: 51 records give 1.02, so 2 passes; 0
                        // records give none.
                        int limit = (int)Math.Ceiling((double)Records / 50);
                        int page = 1;
                        // With no records, the only effect is the INFO log line.
                        if (limit > 0)
                        {
                            // page counts passes, not offsets. Each pass asks again for the first
                            // 50 rows still at sync_status 0.
                            while (page <= limit)
                            {
                                // An exception in this pass is caught at the end of the try and
                                // only printed to the console; the next pass still runs.
                                try
                                {
                                    //check for data to sync, add necessary tasks, send data to API
                                    /* 1. Pick data that has not been synced */
                                    DataTable importedData = GetData("SELECT TOP 50 [intf_conn_id],[timestamp],[status_date],[status],[add_date] " +
                                               "FROM [intf_conn_status] WHERE [sync_status] =0");


                                    // The query filters only on sync_status, so status_date,
                                    // status and timestamp can all be DBNull and then go out as
                                    // JSON null.
                                    List<string> serializedItemList = new List<string>();
                                    // This pass's ids only, so a successful pass marks just the
                                    // rows it sent; a pass reads at most 50 rows, and once sent
                                    // they are marked and deleted.
                                    List<string> Ids = new List<string>();

                                    /* 2. Convert DataTable rows to List */
                                    for (int i = 0; i < importedData.Rows.Count; i++)
                                    {
                                        // The id is added before serialization; a row that fails
                                        // to serialize ends the pass, and its list is dropped
                                        // unmarked.
                                        Ids.Add(Convert.ToString(importedData.Rows[i]["intf_conn_id"]));
                                        // Each item carries the date from status_date as date
                                        // only, status as an integer, and timestamp with a space
                                        // between date and 24-hour time, unlike the T used by the
                                        // other sync classes. The row id is kept only in Ids and
                                        // is not sent.
                                        string jsonify_item = JsonConvert.SerializeObject(
                                                    new
                                                    {
                                                        whscode = facilityCode,
                                                        sourceofdata = sourceOfData,
                                                        date = importedData.Rows[i]["status_date"] == DBNull.Value ? importedData.Rows[i]["status_date"] : Convert.ToDateTime(importedData.Rows[i]["status_date"]).ToString("yyyy-MM-dd"),
                                                        status = importedData.Rows[i]["status"] == DBNull.Value ? importedData.Rows[i]["status"] : Convert.ToInt32(importedData.Rows[i]["status"]),
                                                        timestamp = importedData.Rows[i]["timestamp"] == DBNull.Value ? importedData.Rows[i]["timestamp"] : Convert.ToDateTime(importedData.Rows[i]["timestamp"]).ToString("yyyy-MM-dd HH:mm:ss")
                                                    }, Formatting.Indented);
                                        serializedItemList.Add(jsonify_item);
                                    }

                                    /* add them to the items array */
                                    string serializedData = "[" + string.Join(",", serializedItemList) + "]";

                                    /* 3. Build JSON FOR API */
                                    //First, Make API Request
                                    string destination = "internetstatus";
                                    string systemRoute = "GENERAL";
                                    // The token is decrypted on each pass and inserted into the
                                    // concatenated body unchanged, next to the fixed destination
                                    // and "GENERAL" route.
                                    string token = service.Decrypt(generatedToken);
                                    /* Build Request Body */
                                    string body = @"{""required"":[{""destination"":""" + destination + @""",""systemroute"":""" + systemRoute + @""",""token"":""" + token + @""",""items"":" + serializedData + @"}]}";

                                    /* Create new HTTP/REST Client and Set Endpoint. */
                                    RestClient client = new RestClient(gateway_url);
                                    // Timeout -1 sets no time limit on the request.
                                    client.Timeout = -1;

                                    /* Set POST Request */
                                    var request = new RestRequest(Method.POST);
                                    request.AddHeader("Content-Type", "application/json; charset=utf-8");
                                    request.AddParameter("application/json", body, ParameterType.RequestBody);
                                    try
                                    {
                                        // A transport failure does not throw here; it leaves the
                                        // response Content empty.
                                        IRestResponse response = client.Execute(request);
                                        //Deserialize Response and Get Single Values from Response Body
                                        DictionaryData jsonResponse = JsonConvert.DeserializeObject<DictionaryData>(response.Content);
                                        // An empty or null deserialized reply makes this read
                                        // throw, which the catch below logs by message only.
                                        string returnData = jsonResponse.Data;
                                        string code = jsonResponse.Code;

                                        // The access-denied text wins over any returnCode, and the
                                        // rows stay at sync_status 0.
                                        if (returnData == "Endpoint Access Denied")
                                        {
                                            string info = "INFO: Access Denied - Unable to connect to Remote Server. Please contact Administrator";
                                            service.WriteToFile(info);
                                        }
                                        else
                                        {
                                            // Only the string "200" from the reply body counts as
                                            // success; the HTTP status is not checked.
                                            if (code == "200")
                                            {
                                                try
                                                {
                                                    string success = DateTime.Now.ToString() + ": INFO - Internet Status data Uploaded: ";
                                                    service.WriteToFile(success);
                                                    //Updates Intf Internet Status Table
                                                    updateInternetStatusTable(Ids);
                                                    //delete synced records
                                                    // Skipped if updateInternetStatusTable failed,
                                                    // because that method passes its errors on.
                                                    newRecords.deleteRecord("[intf_conn_status]");
                                                }
                                                catch (Exception exception)
                                                {
                                                    // The stack trace is written without the exception
                                                    // message.
                                                    string error = DateTime.Now.ToString() + ": ERROR - " + exception.StackTrace;
                                                    service.WriteToFile(error);
                                                }
                                            }
                                            else
                                            {
                                                // Any other code logs the raw body. The rows stay
                                                // unmarked, and the next pass selects them again.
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
                                    Console.WriteLine(e);
                                }
                                // Incremented after every pass, successful or not, which bounds
                                // the loop at limit passes.
                                page++;
                            }
                        }
                        else
                        {
                            service.WriteToFile("INFO: No Internet Status Data to Synchronize !!!");
                        }
                    }
                }
            });
        }
        /// <summary>
        /// Reply shape for this class: data, returnCode and returnMessage, each read as a string.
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
        /// Opens a fresh connection per call and runs the query text exactly as given.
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
                        // Fill opens and closes the connection around the read by itself.
                        sda.Fill(dt);
                        return dt;
                    }
                }
            }
        }
        //Updates Sync Status On Internet Status Table
        public void updateInternetStatusTable(List<string> ids)
        {
            try
            {
                /* Set Updared Record Status. */
                using SqlConnection con = new SqlConnection(DatabaseConnection.getLocalConnectionString());
                con.Open();
                int limit = ids.Count;

                // One UPDATE per id on a single open connection, with no transaction: a failure
                // part-way leaves the earlier rows marked. An empty list updates nothing and still
                // logs success.
                for (int i = 0; i < limit; i++)
                {
                    SqlCommand cmd = new SqlCommand("UPDATE [intf_conn_status] SET sync_status = 1 WHERE intf_conn_id = @id", con);
                    // Parses the stored id string back to int; text that is not an integer throws
                    // FormatException to the caller.
                    int rowId = Convert.ToInt32(ids[i]);
                    cmd.Parameters.AddWithValue("@id", rowId);
                    cmd.ExecuteNonQuery();
                }
                // Not reached if an update throws; the using declaration then disposes the
                // connection.
                con.Close();
                string msg = "Internet status Sync Status updated successfully";
                service.WriteToFile(msg);

            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // Rethrown so the caller's catch logs it and deleteRecord is not reached.
                throw;
            }
        }
    }
}
