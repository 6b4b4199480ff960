/*
 * Prepares a local SQL Server database and runs stock-status and AMC routines against it.
 * checkProcedureExits opens its own connection from Config settings. It checks for one
 * user-defined table type and three stored procedures, and runs the matching creation script held
 * on NpcBatchFile for any that is missing. The other methods take a caller-supplied SqlConnection,
 * open it, run one script or stored procedure, and close it on success, so the caller must pass
 * the connection closed (loadAMCData excepted). Progress and errors go through the shared service
 * field's WriteToFile, and exceptions are caught, never rethrown to the caller.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading.Tasks;
using RxSolutionSyncApp.GenericTasks;

namespace RxSolutionSyncApp.APISyncTasks
{
    partial class NpcBatchFile
    {

        /// <summary>
        /// Runs all checks on a thread-pool thread through Task.Run, so a caller can await it
        /// without blocking. The checks run in a fixed order: table type CatalogTableType, then
        /// UpdateProductPackSize, RXTriggerProcedure and CreateInterfaceTables.
        /// createInterfaceTables and runRxTriggerProcedure call procedures this method installs, so
        /// it should complete before them.
        /// </summary>
        public async Task checkProcedureExits()
        {
            await Task.Run(() =>
            {
                string DATABASE_NAME = Config.Default.LOCAL_DATABASE;
                string DATABASE_SOURCE = Config.Default.DATABASE_SOURCE;
                string DBUSER = Config.Default.DATABASE_USER_NAME;
                string DBPASSWORD = Config.Default.DATABASE_PASSWORD;

                try
                {
                    // Uses SQL Server authentication with the user name and password from Config;
                    // Persist Security Info=True keeps the password readable in the connection's
                    // ConnectionString after it opens.
                    string connetionString = "Data Source=" + DATABASE_SOURCE + ";Initial Catalog=" + DATABASE_NAME + ";Persist Security Info=True;User ID=" + DBUSER + ";Password=" + DBPASSWORD;

                    // In sysobjects, type 'P' marks stored procedures, so any returned row means
                    // the procedure already exists.
                    string procedureQuery = "select * from sysobjects where type='P' and name='UpdateProductPackSize'";

                    // sys.types with is_table_type = 1 lists only user-defined table types, so a
                    // row here means CatalogTableType exists.
                    string tableTypeQuery = "SELECT * FROM sys.types WHERE is_table_type = 1 AND name = 'CatalogTableType'";

                    string triggerProcedureQuery = "select * from sysobjects where type='P' and name='RXTriggerProcedure'";

                    string createInterfaceProcedureQuery = "select * from sysobjects where type='P' and name='CreateInterfaceTables'";

                    // Each flag starts false and is set only when its existence query returns at
                    // least one row.
                    bool procedureExist = false;
                    bool tableTypeExist = false;
                    bool triggerProcedureExist = false;
                    bool createInterfaceProcedureExist = false;


                    using (SqlConnection connection = new SqlConnection(connetionString))
                    {
                        connection.Open();

                        using (SqlCommand command = new SqlCommand(tableTypeQuery, connection))
                        {
                            using (var reader = command.ExecuteReader())
                            {
                                // Reads at most one row and breaks, since only existence matters,
                                // not the row contents.
                                while (reader.Read())
                                {
                                    tableTypeExist = true;
                                    break;
                                }
                                // The reader must be closed before another command runs on the
                                // same connection, because a connection without multiple active
                                // result sets allows only one open reader; the ExecuteNonQuery
                                // below would otherwise throw.
                                reader.Close();

                                if(tableTypeExist == false) {
                                    // Runs the stored creation script as plain text on the same
                                    // open connection, then logs that the table type was created.
                                    SqlCommand myCommand = new SqlCommand(NpcBatchFile.createuserdefinedtable, connection);
                                    myCommand.CommandType = CommandType.Text;
                                    myCommand.ExecuteNonQuery();
                                    
                                        service.WriteToFile("TAB-01: Local Table settings updated");
                                    
                                }else
                                {
                                    service.WriteToFile("TAB-01: Local Table settings already exists");
                                }



                            }
                        }


                        using (SqlCommand command = new SqlCommand(procedureQuery, connection))
                        {
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    procedureExist = true;
                                    break;
                                }
                                reader.Close();

                                if(procedureExist == false) {
                                    // Same check-then-create pattern as the table type, here for
                                    // the UpdateProductPackSize procedure script.
                                    SqlCommand myCommand = new SqlCommand(NpcBatchFile.proc_updatePackSize, connection);
                                    myCommand.CommandType = CommandType.Text;
                                    myCommand.ExecuteNonQuery();
                                    
                                    service.WriteToFile("PROC-01: Local database service loaded");
                                    
                                }else
                                {
                                    service.WriteToFile("PROC-01: Local database service already exists");
                                }



                            }
                        }
                            // Same pattern for RXTriggerProcedure, which runRxTriggerProcedure
                            // later executes by name.
                            using (SqlCommand command = new SqlCommand(triggerProcedureQuery, connection))
                        {
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    triggerProcedureExist = true;
                                    break;
                                }
                                reader.Close();

                                if(triggerProcedureExist == false) {
                                    SqlCommand myCommand = new SqlCommand(NpcBatchFile.Rx_Trigger_Procedure, connection);
                                    myCommand.CommandType = CommandType.Text;
                                    myCommand.ExecuteNonQuery();
                                    
                                        service.WriteToFile("PROC-02: Local database service loaded");
                                    
                                }else
                                {
                                    service.WriteToFile("PROC-02: Local database service already exists");
                                }



                            }
                        }

                        // Same pattern for CreateInterfaceTables, which createInterfaceTables
                        // later executes by name.
                        using (SqlCommand command = new SqlCommand(createInterfaceProcedureQuery, connection))
                        {
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    createInterfaceProcedureExist = true;
                                    break;
                                }
                                reader.Close();

                                if(createInterfaceProcedureExist == false) {
                                    SqlCommand myCommand = new SqlCommand(NpcBatchFile.InterfaceTableProcedure, connection);
                                    myCommand.CommandType = CommandType.Text;
                                    myCommand.ExecuteNonQuery();
                                    
                                        service.WriteToFile("PROC-03: Local database service loaded");
                                    
                                }else
                                {
                                    service.WriteToFile("PROC-03: Local database service already exists");
                                }



                            }
                        }



                        connection.Close();
                    }

                }
                catch (Exception e)
                {
                    // All four checks share one try, so a failure in any of them skips the checks
                    // after it. The message goes to the console and the log, and the task still
                    // completes normally, so an awaiting caller sees no exception.
                    Console.WriteLine(e.Message);
                    service.WriteToFile("ERROR: " + e.Message);
                }
            });
        }

        

        // create stock status tables
        public void checkCreateTable(SqlConnection conn)
        {

            // Opens the caller's connection and runs the tables_create script. On failure it
            // writes only to the console, not the log file, and closes the connection.
            try
            {
                conn.Open();
                SqlCommand myCommand = new SqlCommand(NpcBatchFile.tables_create, conn);
                myCommand.CommandType = CommandType.Text;
                myCommand.ExecuteNonQuery();
                service.WriteToFile("TAB-03: Stock Status Staging Tables Created");
                conn.Close();


            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                conn.Close();

            }

        }

        // create amc table
        public void checkAMCTable(SqlConnection conn)
        {

            // Runs the create_amc_table script. The connection is closed only on the success path;
            // on failure the message is logged and the connection stays as it was.
            try
            {
                conn.Open();
                SqlCommand myCommand = new SqlCommand(NpcBatchFile.create_amc_table, conn);
                myCommand.CommandType = CommandType.Text;
                myCommand.ExecuteNonQuery();
                service.WriteToFile("TAB-04: Stock Status Staging Tables Created");
                conn.Close();


            }
            catch (Exception e)
            {
                string message = "ERROR: " + e.Message;
                service.WriteToFile(message);
            }

        }

        /// <summary>
        /// Works out the current month's first and last day and passes them to the
        /// GetStockBalancesBetweenTwoDates procedure. For a 30-day month, AddMonths(1) on day 1
        /// gives day 1 of the next month, and AddDays(-1) then gives day 30.
        /// </summary>
        public void executeAMC(SqlConnection conn)
        {
            try
            {
                DateTime currentDate = DateTime.Now;
                DateTime startOfMonth = new DateTime(currentDate.Year, currentDate.Month, 1);
                DateTime endOfMonth = startOfMonth.AddMonths(1).AddDays(-1);

                // "yyy" writes the year with at least three digits, so a four-digit year comes out
                // whole and the string can match "yyyy/MM/dd". The '/' is replaced by the current
                // culture's date separator, so under a culture whose separator is not '/' the
                // parse below throws FormatException, and that is logged as a parse error.
                string dateFrom = startOfMonth.ToString("yyy/MM/dd");
                string dateTo = endOfMonth.ToString("yyy/MM/dd");

                // Of these formats, only "yyyy/MM/dd" can match the strings built above.
                string[] dateFormats = new string[] { "MM/dd/yyyy", "yyyy/MM/dd", "MM/dd/yyyy HH:mm:ss", "MM/dd/yyyy hh:mm tt", "yyyy-MM-dd HH:mm:ss.SSSz" };
                CultureInfo provider = new CultureInfo("en-US");

                try
                {
                    // The dates carry no time zone and are read as they are, so the date part
                    // stays the same in any time zone.
                    DateTime convertedDateFrom = DateTime.ParseExact(dateFrom, dateFormats, provider, DateTimeStyles.None);
                    DateTime convertedDateTo = DateTime.ParseExact(dateTo, dateFormats, provider, DateTimeStyles.None);

                    // Rewrites both dates as yyyy-MM-dd strings; the round trip leaves the
                    // calendar date unchanged.
                    string convertedDateFromString = convertedDateFrom.ToString("yyyy-MM-dd");
                    string convertedDateToString = convertedDateTo.ToString("yyyy-MM-dd");


                    conn.Open();
                    // set the stored procedure to execute
                    try
                    {
                        SqlCommand SqlCmd = new SqlCommand("GetStockBalancesBetweenTwoDates", conn);

                        SqlCmd.CommandType = CommandType.StoredProcedure;


                        // AddWithValue takes the enum as its value, and the .Value assignment then
                        // replaces it with the date string. The parameter type therefore comes
                        // from the string rather than being fixed as Date, and SQL Server converts
                        // it to the procedure's declared type.
                        SqlCmd.Parameters.AddWithValue("@DateFrom", SqlDbType.Date).Value = convertedDateFromString;
                        SqlCmd.Parameters.AddWithValue("@DateTo", SqlDbType.Date).Value = convertedDateToString;
                        SqlCmd.Parameters.AddWithValue("@EDL", SqlDbType.Int).Value = 0;

                        // do the command
                        SqlCmd.ExecuteNonQuery();
                        // The connection is closed here only when the procedure succeeds; after a
                        // SqlException it stays open, which loadAMCData copes with by closing
                        // first.
                        conn.Close();
                        service.WriteToFile("INFO: AMC Data Calculated successfully");
                    }
                    catch (SqlException e)
                    {
                        string message = "ERROR: " + e.Message;
                        service.WriteToFile(message);
                    }



                }
                catch (FormatException e)
                {
                    string message = "ERROR: Unable to parse the specified date" + e.Message;
                    service.WriteToFile(message);
                }


            }
            catch (Exception e)
            {
                // The outer catch takes any other failure, such as conn.Open throwing because the
                // caller passed an already open connection.
                string message = "ERROR: " + e.Message;
                service.WriteToFile(message);
            }
        }


        
        public void loadAMCData(SqlConnection conn)
        {

            try
            {
                // Closing first lets this work whether the caller left the connection open or
                // closed, since Close on a closed SqlConnection does nothing.
                conn.Close();
                conn.Open();
                // Runs the loadamcdata script text held on NpcBatchFile; on failure the message is
                // logged and the connection closed.
                SqlCommand myCommand = new SqlCommand(NpcBatchFile.loadamcdata, conn);
                myCommand.CommandType = CommandType.Text;
                myCommand.ExecuteNonQuery();
                service.WriteToFile("INFO: AMC Data loaded successfully");
                conn.Close();


            }
            catch (Exception e)
            {
                string message = "ERROR: " + e.Message;
                service.WriteToFile(message);
                conn.Close();
            }

        }


        /// <summary>
        /// Executes the dbo.CreateInterfaceTables procedure, which exists only after
        /// checkProcedureExits has installed it. The connection is closed on both success and
        /// failure.
        /// </summary>
        public void createInterfaceTables(SqlConnection conn)
        {

            try
            {
                conn.Open();
                // The command is built without a connection, which is assigned on the next line
                // before it runs.
                SqlCommand cmd = new SqlCommand("dbo.CreateInterfaceTables");
                // indicated to the command that the command needed to 
                // executed is a stored procedure
                cmd.Connection = conn;
                cmd.CommandType = CommandType.StoredProcedure;
                // execute the stored procedure
                // note if the return type is not a dataset then use the   
                // command ExecuteNonQuery
                cmd.ExecuteNonQuery();
                service.WriteToFile("INFO: Stock Status Tables successfully created");
                conn.Close();


            }
            catch (Exception e)
            {
                string message = "ERROR: " + e.Message;
                service.WriteToFile(message);
                conn.Close();
            }

        }
        /// <summary>
        /// Executes dbo.RXTriggerProcedure, installed by checkProcedureExits. The connection is
        /// closed only on success; on failure the message is logged and the connection is left
        /// open.
        /// </summary>
        public void runRxTriggerProcedure(SqlConnection conn)
        {

            try
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand("dbo.RXTriggerProcedure");
                // indicated to the command that the command needed to 
                // executed is a stored procedure
                cmd.Connection = conn;
                cmd.CommandType = CommandType.StoredProcedure;
                // execute the stored procedure
                // note if the return type is not a dataset then use the   
                // command ExecuteNonQuery
                cmd.ExecuteNonQuery();
                service.WriteToFile("INFO: Local database tables successfully updated");
                conn.Close();


            }
            catch (Exception e)
            {
                string message = "ERROR: " + e.Message;
                service.WriteToFile(message);
            }

        }
                

          
                       
         
        #region

        /// <summary>
        /// One ModifyLocalSettings instance per NpcBatchFile, shared by every method here for
        /// writing progress and error lines through WriteToFile.
        /// </summary>
        private ModifyLocalSettings service = new ModifyLocalSettings();
        #endregion
    }
}
