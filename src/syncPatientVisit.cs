/*
 * Uploads unsynced patient-visit rows from the local intf_patient_visit table to the gateway in
 * passes of up to 50. Syncpatientvisits checks the stored API key and token, then sizes the loop
 * from NewPatientVisitCount. Each pass selects only rows with all the listed key columns non-null,
 * builds one JSON item per row and posts them with destination "patientvisit". On a returnCode of
 * "200" it marks the pass's ids through updatePatientVisitTable, then calls deleteRecord. The
 * service field serves both methods' WriteToFile and Decrypt calls.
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
    class SyncPatientVisit
    {
        /// <summary>
        /// One instance per sync object, used for the file log lines and for decrypting the stored
        /// token.
        /// </summary>
        ModifyLocalSettings service = new ModifyLocalSettings();
        public async Task Syncpatientvisits()
        {
            // The work runs on a thread-pool thread; awaiting the method waits for all passes or
            // an early return.
            await Task.Run(() => {
                /* Fetch Application configs. */
                string gateway_url = Config.Default.GATEWAY_URL;
                string facilityCode = Config.Default.FACILITY_CODE;
                string sourceOfData = "RxSolution";

                /* Fetch Stored Settings. */
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // The token and api_key appSettings entries must both exist. The indexer returns
                // null for a missing key, and reading Value then throws before any try block,
                // faulting the returned task.
                string generatedToken = config.AppSettings.Settings["token"].Value;
                var APIKey = config.AppSettings.Settings["api_key"].Value;
                // An empty API key is reported first, even if the token is also empty.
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
                        // The count only decides how many passes run; each pass picks its own rows
                        // with the query below.
                        int Records = newRecords.NewPatientVisitCount();
                        // Pass count is ceil(Records / 50): 101 visits give 3 passes. The query
                        // reads at most 50 rows a pass; once sent they are marked and deleted, so
                        // the next pass reads the next 50.
                        int limit = (int)Math.Ceiling((double)Records / 50);
                        int page = 1;
                        // A limit of 0 skips the loop and writes the INFO line at the end instead.
                        if (limit > 0)
                        {
                            while (page <= limit)
                            {
                                // This try covers the query, serialization and request building;
                                // exceptions there go to the outer catch and the loop moves on.
                                try
                                {
                                    //check for data to sync, add necessary tasks, send data to API
                                    /* 1. Pick data that has not been synced */
                                    DataTable importedData = GetData("SELECT TOP 50 [intf_visit_id],[intf_facility_code],[timestamp],[intf_patient_code],[sex],[age],[visit_date],[intf_product_code],[intf_unit_code],[batch_number],[product_quantity],[intf_regimen_code],[patient_category],[sync_status] " +
                                               "FROM intf_patient_visit WHERE [sync_status] = 0 AND intf_visit_id IS NOT NULL AND intf_regimen_code IS NOT NULL AND intf_patient_code IS NOT NULL AND intf_facility_code IS NOT NULL AND batch_number IS NOT NULL AND visit_date IS NOT NULL AND sex IS NOT NULL AND age IS NOT NULL");


                                    // The WHERE clause requires visit id, regimen, patient,
                                    // facility, batch, visit_date, sex and age to be non-null.
                                    // Only intf_product_code, product_quantity, patient_category
                                    // and timestamp can still be DBNull, and those go out as JSON
                                    // null.
                                    List<string> serializedItemList = new List<string>();
                                    // This pass's ids only, so a successful pass marks just the
                                    // rows it sent.
                                    List<string> Ids = new List<string>();

                                    /* 2. Convert DataTable rows to List */
                                    for (int i = 0; i < importedData.Rows.Count; i++)
                                    {
                                        // The id joins Ids ahead of serialization, so a conversion
                                        // error leaves a pass whose lists are never used.
                                        Ids.Add(Convert.ToString(importedData.Rows[i]["intf_visit_id"]));
                                        // timestamp keeps date, literal T and 24-hour time;
                                        // visit_date becomes date only. The sex column is sent as
                                        // gender and age as the integer ageinmonths;
                                        // product_quantity is an integer and the other codes are
                                        // strings.
                                        string jsonify_item = JsonConvert.SerializeObject(
                                                    new
                                                    {
                                                        sourceofdata = sourceOfData,
                                                        whscode = facilityCode,
                                                        timestamp = importedData.Rows[i]["timestamp"] == DBNull.Value ? importedData.Rows[i]["timestamp"] : Convert.ToDateTime(importedData.Rows[i]["timestamp"]).ToString("yyyy-MM-ddTHH:mm:ss"),
                                                        visitdate = importedData.Rows[i]["visit_date"] == DBNull.Value ? importedData.Rows[i]["visit_date"] : Convert.ToDateTime(importedData.Rows[i]["visit_date"]).ToString("yyyy-MM-dd"),
                                                        gender = importedData.Rows[i]["sex"] == DBNull.Value ? importedData.Rows[i]["sex"] : Convert.ToString(importedData.Rows[i]["sex"]),
                                                        productcode = importedData.Rows[i]["intf_product_code"] == DBNull.Value ? importedData.Rows[i]["intf_product_code"] : Convert.ToString(importedData.Rows[i]["intf_product_code"]),
                                                        patientcode = importedData.Rows[i]["intf_patient_code"] == DBNull.Value ? importedData.Rows[i]["intf_patient_code"] : Convert.ToString(importedData.Rows[i]["intf_patient_code"]),
                                                        batchnumber = importedData.Rows[i]["batch_number"] == DBNull.Value ? importedData.Rows[i]["batch_number"] : Convert.ToString(importedData.Rows[i]["batch_number"]),
                                                        regimencode = importedData.Rows[i]["intf_regimen_code"] == DBNull.Value ? importedData.Rows[i]["intf_regimen_code"] : Convert.ToString(importedData.Rows[i]["intf_regimen_code"]),
                                                        quantity = importedData.Rows[i]["product_quantity"] == DBNull.Value ? importedData.Rows[i]["product_quantity"] : Convert.ToInt32(importedData.Rows[i]["product_quantity"]),
                                                        ageinmonths = importedData.Rows[i]["age"] == DBNull.Value ? importedData.Rows[i]["age"] : Convert.ToInt32(importedData.Rows[i]["age"]),
                                                        patientcategory = importedData.Rows[i]["patient_category"] == DBNull.Value ? importedData.Rows[i]["patient_category"] : Convert.ToString(importedData.Rows[i]["patient_category"])
                                                    }, Formatting.Indented);
                                        serializedItemList.Add(jsonify_item);
                                    }

                                    /* add them to the items array */
                                    // Zero selected rows still produce "[]" and a POST.
                                    string serializedData = "[" + string.Join(",", serializedItemList) + "]";

                                    /* 3. Build JSON FOR API */
                                    //First, Make API Request
                                    string destination = "patientvisit";
                                    string systemRoute = "GENERAL";
                                    // The decrypted token goes into the concatenated body as is,
                                    // beside destination, the "GENERAL" route and the raw items
                                    // array.
                                    string token = service.Decrypt(generatedToken);
                                    /* Build Request Body */
                                    string body = @"{""required"":[{""destination"":""" + destination + @""",""systemroute"":""" + systemRoute + @""",""token"":""" + token + @""",""items"":" + serializedData + @"}]}";

                                    /* Create new HTTP/REST Client and Set Endpoint. */
                                    RestClient client = new RestClient(gateway_url);
                                    // No time limit: the pass waits as long as the connection
                                    // allows.
                                    client.Timeout = -1;

                                    /* Set POST Request */
                                    var request = new RestRequest(Method.POST);
                                    request.AddHeader("Content-Type", "application/json; charset=utf-8");
                                    // The JSON text becomes the raw request body with a UTF-8 JSON
                                    // content type.
                                    request.AddParameter("application/json", body, ParameterType.RequestBody);
                                    try
                                    {
                                        // Network failures come back as a response with empty
                                        // Content rather than as an exception.
                                        IRestResponse response = client.Execute(request);
                                        //Deserialize Response and Get Single Values from Response Body
                                        DictionaryData jsonResponse = JsonConvert.DeserializeObject<DictionaryData>(response.Content);
                                        // If the reply is empty, deserialization yields null and
                                        // this read throws. If the reply is not JSON,
                                        // DeserializeObject throws. Either way the catch below
                                        // logs the message.
                                        string returnData = jsonResponse.Data;
                                        string code = jsonResponse.Code;

                                        // Checked before returnCode, so an access-denied reply
                                        // never marks rows, whatever its code.
                                        if (returnData == "Endpoint Access Denied")
                                        {
                                            string info = "INFO: Access Denied - Unable to connect to Remote Server. Please contact Administrator";
                                            service.WriteToFile(info);
                                        }
                                        else
                                        {
                                            // Success means the reply's returnCode string equals
                                            // "200"; the HTTP status itself is not examined.
                                            if (code == "200")
                                            {
                                                try
                                                {
                                                    string success = DateTime.Now.ToString() + ": INFO - Patient Visit data Uploaded: ";
                                                    service.WriteToFile(success);
                                                    //Updates Intf Patient Visit Table
                                                    updatePatientVisitTable(Ids);
                                                    //delete synced records
                                                    // Skipped if the status update failed, since that
                                                    // update passes its errors on.
                                                    newRecords.deleteRecord("[intf_patient_visit]");
                                                }
                                                catch (Exception exception)
                                                {
                                                    // Logs the stack trace alone; the message of the
                                                    // exception is not written.
                                                    string error = DateTime.Now.ToString() + ": ERROR - " + exception.StackTrace;
                                                    service.WriteToFile(error);
                                                }
                                            }
                                            else
                                            {
                                                // The raw response is logged, and the unmarked rows
                                                // are selected again by the next pass.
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
                                    // Only printed to the console; nothing reaches the log file
                                    // for these errors.
                                    Console.WriteLine(e);
                                }
                                // Always incremented, so exactly limit passes run no matter how
                                // many fail.
                                page++;
                            }
                        }
                        else
                        {
                            service.WriteToFile("INFO: No Patient Visit Data to Synchronize !!!");
                        }
                    }
                }
            });
        }
        /// <summary>
        /// Reads the reply fields data, returnCode and returnMessage as strings; a nested type
        /// separate from the other classes' copies.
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
        /// Builds the command from the given text with no parameters and fills a table on a new
        /// local connection.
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
                        // Fill opens the connection and closes it again when it finishes.
                        sda.Fill(dt);
                        return dt;
                    }
                }
            }
        }
        //Updates Sync Status On Patient Visit Table
        public void updatePatientVisitTable(List<string> ids)
        {
            try
            {
                /* Set Updared Record Status. */
                using SqlConnection con = new SqlConnection(DatabaseConnection.getLocalConnectionString());
                con.Open();
                int limit = ids.Count;

                // Runs one UPDATE per id with no transaction, so rows updated before a failure
                // stay marked. An empty list runs nothing and still logs success.
                for (int i = 0; i < limit; i++)
                {
                    SqlCommand cmd = new SqlCommand("UPDATE [intf_patient_visit] SET sync_status = 1 WHERE intf_visit_id = @id", con);
                    // Ids travel as strings and are parsed back here; a non-integer value throws
                    // FormatException.
                    int rowId = Convert.ToInt32(ids[i]);
                    cmd.Parameters.AddWithValue("@id", rowId);
                    cmd.ExecuteNonQuery();
                }
                // Skipped if any update throws; the using declaration then disposes the
                // connection.
                con.Close();
                string msg = "Patient Visit Sync Status updated successfully";
                service.WriteToFile(msg);

            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // The rethrow sends the error to the caller's catch, which logs its stack trace
                // and skips deleteRecord.
                throw;
            }
        }
    }
}
