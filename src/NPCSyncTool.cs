/*
 * Pulls the product catalog from a remote gateway and loads it into the local SQL Server database
 * through a stored procedure. syncCatalog runs on a thread-pool task. It picks a change date,
 * checks for an API key and a stored token, and posts a JSON request. If the reply code is "200"
 * and the data array is not empty, it reorders the returned columns and passes them as one
 * table-valued parameter to dbo.UpdateProductPackSize. AddUpdatePullDate writes today's date to
 * lastpull_date only after that load succeeds; every other outcome is just logged through the
 * shared ModifyLocalSettings instance.
 */
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using RxSolutionSyncApp.GenericTasks;
using RestSharp;

namespace RxSolutionSyncApp.APISyncTasks
{
    class NPCSyncTool
    {
        /// <summary>
        /// The whole sync runs inside Task.Run, and most failures are written to the log instead of
        /// being thrown. Steps before the outer try are not covered by it, such as reading the app
        /// setting keys or parsing the pull date, so their exceptions reach the awaiting caller.
        /// </summary>
        public async Task syncCatalog()
        {
            await Task.Run(() =>
            {
                Configuration cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                String REQUEST_DATE = "";
                string pulldate = "";

                // A non-empty Config.Default.PULL_DATE takes priority; the saved lastpull_date app
                // setting is read only when it is empty.
                string datafrom = Config.Default.PULL_DATE;

                if (string.IsNullOrEmpty(datafrom))
                {
                    pulldate = cfg.AppSettings.Settings["lastpull_date"].Value;

                }
                else
                {
                    pulldate = datafrom;
                }

                // An empty pull date leaves REQUEST_DATE as an empty string, and it is sent that
                // way as lst_chg_date. Otherwise Convert.ToDateTime parses it with the current
                // culture, and any time part is dropped by the yyyy-MM-dd format.
                if (!string.IsNullOrEmpty(pulldate))
                {
                    DateTime output = Convert.ToDateTime(pulldate);
                    REQUEST_DATE = output.ToString("yyyy-MM-dd");
                }

                String GATEWAY_URL = Config.Default.GATEWAY_URL;
                String DATABASE_NAME = Config.Default.LOCAL_DATABASE;
                String DATABASE_SOURCE = Config.Default.DATABASE_SOURCE;
                String LEVEL_OF_ACCESS = Config.Default.LEVELOFCARE;
                string USERNAME = Config.Default.DATABASE_USER_NAME;
                string PASSWORD = Config.Default.DATABASE_PASSWORD;
                string Systemroute = "GENERAL";

                // The token is stored encrypted in the app settings and is decrypted here before
                // it goes into the request body.
                string Tokenfromlocal = cfg.AppSettings.Settings["token"].Value;
                string Tokentoremote = service.Decrypt(Tokenfromlocal);

                // The API key is checked before the token. A failure on either one logs a warning
                // and ends the task without contacting the gateway.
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

                // The body holds one object in a "required" array that names the rxpipcatalog
                // destination, the token, the Loc value taken from LEVELOFCARE, and the change
                // date.
                string jsondata = "{\"required\":[{\"destination\":\"rxpipcatalog\",\"systemroute\":\"" + Systemroute + "\",\"token\":\"" + Tokentoremote + "\",\"Loc\":\"" + LEVEL_OF_ACCESS + "\",\"lst_chg_date\":\"" + REQUEST_DATE + "\"}]}";

                var client = new RestClient(GATEWAY_URL);
                // A Timeout of -1 lets the call wait with no time limit.
                client.Timeout = -1;
                var request = new RestRequest(Method.POST);
                request.AddHeader("Content-Type", "application/json; charset=utf-8");
                request.AddParameter("application/json", jsondata, ParameterType.RequestBody);

                try
                {
                    // An empty or non-JSON reply makes the deserialized object null or throws
                    // during parsing. Either way the exception ends up in the outer catch, which
                    // logs only its message.
                    IRestResponse response = client.Execute(request);

                    CatalogData DeserializedResponse = JsonConvert.DeserializeObject<CatalogData>(response.Content);
                    string data = DeserializedResponse.Data;
                    String responseCode = DeserializedResponse.Code;

                    // The access-denied text is checked in the data field before the return code
                    // is looked at.
                    if (data == "Endpoint Access Denied")
                    {
                        String accessDenial = "INFO: Access Denied - Unable to connect to Remote Server. Please contact Administrator";
                        service.WriteToFile(accessDenial);
                    }
                    else if (responseCode == "200")
                    {
                        // In the nested tries, a SqlException is logged and reported as a failed
                        // pull. Any other exception, such as a missing column name below, is
                        // logged with its stack trace, and AddUpdatePullDate is not called.
                        try
                        {
                            try
                            {
                                String cs = "Data Source="+DATABASE_SOURCE+";Initial Catalog=" + DATABASE_NAME + ";Persist Security Info=True;User ID="+USERNAME+";Password="+PASSWORD;
                                SqlConnection cn = new SqlConnection(cs);

                                // Data holds a JSON array as text, so it is deserialized a second
                                // time into a DataTable. Only the exact text "[]" counts as empty.
                                if ((data != "[]"))
                                {

                                    // Column names come from the JSON property names of the
                                    // returned rows.
                                    DataTable dt = JsonConvert.DeserializeObject<DataTable>(data);
                                    // These 48 calls place the named columns at positions 0 to 47,
                                    // because a table-valued parameter matches the server's table
                                    // type by position, not by name. If a named column is absent,
                                    // Columns[...] returns null and the call throws, which the
                                    // generic catch logs.
                                    dt.Columns["Generic Code"].SetOrdinal(0);
                                    dt.Columns["FormulationRange_Code"].SetOrdinal(1);
                                    dt.Columns["pack size unit_Code"].SetOrdinal(2);
                                    dt.Columns["StrengthRange_Code"].SetOrdinal(3);
                                    dt.Columns["GenericName"].SetOrdinal(4);
                                    dt.Columns["StrengthUnitName"].SetOrdinal(5);
                                    dt.Columns["DispensingFormDisplay"].SetOrdinal(6);
                                    dt.Columns["Route_Code"].SetOrdinal(7);
                                    dt.Columns["packsizeunit_Name"].SetOrdinal(8);
                                    dt.Columns["DispensingUnit_Name"].SetOrdinal(9);
                                    dt.Columns["StrengthValue"].SetOrdinal(10);
                                    dt.Columns["PackSizeValue"].SetOrdinal(11);
                                    dt.Columns["DispensingValue"].SetOrdinal(12);
                                    dt.Columns["DispensingForm_Name"].SetOrdinal(13);
                                    dt.Columns["DispensingUnitName"].SetOrdinal(14);
                                    dt.Columns["Dispensing_Value"].SetOrdinal(15);
                                    dt.Columns["NMSCode"].SetOrdinal(16);
                                    dt.Columns["JMSCode"].SetOrdinal(17);
                                    dt.Columns["Refrigerated_Code"].SetOrdinal(18);
                                    dt.Columns["Supplement_Code"].SetOrdinal(19);
                                    dt.Columns["Injectable_Code"].SetOrdinal(20);
                                    dt.Columns["LastChgDateTime"].SetOrdinal(21);
                                    dt.Columns["LastChgUserName"].SetOrdinal(22);
                                    dt.Columns["PackSize"].SetOrdinal(23);
                                    dt.Columns["ShippingPack"].SetOrdinal(24);
                                    dt.Columns["ATCcode"].SetOrdinal(25);
                                    dt.Columns["StorageTemperature"].SetOrdinal(26);
                                    dt.Columns["StorageConditions"].SetOrdinal(27);
                                    dt.Columns["AdministrationUnit"].SetOrdinal(28);
                                    dt.Columns["group1"].SetOrdinal(29);
                                    dt.Columns["group2"].SetOrdinal(30);
                                    dt.Columns["StrengthUnit_Name"].SetOrdinal(31);
                                    dt.Columns["TradeName"].SetOrdinal(32);
                                    dt.Columns["Cost"].SetOrdinal(33);
                                    dt.Columns["contractCode"].SetOrdinal(34);
                                    dt.Columns["Code"].SetOrdinal(35);
                                    dt.Columns["itemClass"].SetOrdinal(36);
                                    dt.Columns["Strength_Display"].SetOrdinal(37);
                                    dt.Columns["Route_Name"].SetOrdinal(38);
                                    dt.Columns["whoClass"].SetOrdinal(39);
                                    dt.Columns["VenGeneralHospital_Name"].SetOrdinal(40);
                                    dt.Columns["VenRegionalReferal_Name"].SetOrdinal(41);
                                    dt.Columns["VenNationalReferal_Name"].SetOrdinal(42);
                                    dt.Columns["VenHC4_Name"].SetOrdinal(43);
                                    dt.Columns["VenHC3_Name"].SetOrdinal(44);
                                    dt.Columns["VenHC2_Name"].SetOrdinal(45);
                                    dt.Columns["levelOfCare"].SetOrdinal(46);
                                    dt.Columns["Level Of Care_Name"].SetOrdinal(47);

                                    // SqlDbType.Structured sends the whole DataTable as one
                                    // table-valued parameter.
                                    SqlParameter productdetails = new SqlParameter();
                                    productdetails.SqlDbType = System.Data.SqlDbType.Structured;
                                    productdetails.ParameterName = "@Catalog_Details";
                                    productdetails.Value = dt;
                                    productdetails.Direction = System.Data.ParameterDirection.Input;

                                    SqlParameter HealthfacilityCode = new SqlParameter();
                                    HealthfacilityCode.SqlDbType = System.Data.SqlDbType.Int;
                                    HealthfacilityCode.ParameterName = "@Healthfacility";
                                    // The level-of-care string is converted to Int when the
                                    // command runs, so it must hold a whole number.
                                    HealthfacilityCode.Value = LEVEL_OF_ACCESS;
                                    HealthfacilityCode.Direction = System.Data.ParameterDirection.Input;

                                    // A separate connection is opened for the procedure call, and
                                    // the using block disposes it when the call finishes.
                                    using (SqlConnection conn = new SqlConnection(cs))
                                    {
                                        conn.Open();
                                        SqlCommand command = new SqlCommand("dbo.UpdateProductPackSize")
                                        {
                                            Connection = conn,
                                            CommandType = System.Data.CommandType.StoredProcedure,
                                            Parameters = { productdetails, HealthfacilityCode }
                                        };

                                        // All rows go to the procedure in one call. The log line
                                        // and the pull-date update run only after it returns
                                        // without an exception.
                                        command.ExecuteNonQuery();

                                        service.WriteToFile("INFO: Completed Catalog Sync !!!");
                                        AddUpdatePullDate("updatelastpull");

                                    }
                                    cn.Close();
                                }
                                else
                                {
                                    service.WriteToFile("INFO: THERE NO NEW PRODUCT DATA TO SYNCHRONIZE");
                                    // An empty result goes down the failure branch, so
                                    // lastpull_date is left unchanged and the next run asks again
                                    // from the same date.
                                    AddUpdatePullDate("failedtoupdatecatalog");
                                }

                            }
                            catch (SqlException e)
                            {
                                service.WriteToFile("INFO:" + e.Message);
                                AddUpdatePullDate("failedtoupdatecatalog");
                            }
                        }
                        catch (Exception error)
                        {
                            // The log records the stack trace rather than the message, and the
                            // pull date is left as it was.
                            String ErrorDescription = DateTime.Now.ToString() + ": ERROR - " + error.StackTrace;
                            service.WriteToFile(ErrorDescription);
                        }

                    }
                    else
                    {
                        // For any code other than "200", the raw reply body is logged with the
                        // local time.
                        DateTime SyncInfo = DateTime.Now;
                        string ERRORINFO = SyncInfo.ToString() + ": ERROR - " + response.Content;
                        service.WriteToFile(ERRORINFO);
                    }

                }
                catch (Exception ex)
                {
                    service.WriteToFile(ex.Message);
                }
            });
        }

        /// <summary>
        /// This one instance serves for decrypting the token and for every log write in the class.
        /// </summary>
        private ModifyLocalSettings service = new ModifyLocalSettings();

        /// <summary>
        /// Only the exact string "updatelastpull" updates the setting; any other value just logs a
        /// failure line.
        /// </summary>
        public void AddUpdatePullDate(String passedvalue)
        {
            if ("updatelastpull".Equals(passedvalue))
            {
                string key = "lastpull_date";

                try
                {
                    // The next pull asks for changes from today, not from yesterday.
                    string today = DateTime.Now.ToString("yyyy-MM-dd");

                    // The config file is opened again here instead of reusing cfg from
                    // syncCatalog. Only ConfigurationErrorsException is caught, so a missing
                    // lastpull_date key throws on the Value assignment and goes up to the caller.
                    var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    var settings = configFile.AppSettings.Settings;
                    settings[key].Value = today;
                    // Saving with ConfigurationSaveMode.Full and forceSaveAll writes the file.
                    // RefreshSection makes later ConfigurationManager.AppSettings reads see the
                    // new value.
                    configFile.Save(ConfigurationSaveMode.Full, true);
                    ConfigurationManager.RefreshSection("appSettings");
                    service.WriteToFile("INFO: Updated Last Pull Date Successfully ... ");
                }
                catch (ConfigurationErrorsException)
                {
                    service.WriteToFile("INFO: Error Updating Last Pull Date !!! ");
                }
            }
            else
            {
                service.WriteToFile("INFO: Failed to Pull Catalog/ Update Last Pull Date");
            }
        }
    }

    /// <summary>
    /// This is the gateway reply shape. returnCode is kept as a string and compared with "200", and
    /// Message is not read in this file.
    /// </summary>
    public class CatalogData
    {
        [JsonProperty("data")]
        public String Data { get; set; }

        [JsonProperty("returnCode")]
        public String Code { get; set; }

        [JsonProperty("returnMessage")]
        public String Message { get; set; }
    }
}
