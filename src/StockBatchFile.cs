/*
 * Runs a fixed series of setup and load steps from NpcBatchFile against the local database on one
 * SqlConnection, inside Task.Run. The order is the table check, the AMC table check, executeAMC,
 * loadAMCData, creating the interface tables, and then the trigger procedure. Each step has its
 * own try, so a SqlException in one step is reported and the next step still runs. Any other
 * exception escapes to the outer catch and skips every step after it.
 */
using RxSolutionSyncApp.GenericTasks;
using System;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace RxSolutionSyncApp.APISyncTasks
{
    class StockBatchFile
    {
        public async Task checkStockTableExits()
        {
            await Task.Run(() =>
            {
                string DATABASE_NAME = Config.Default.LOCAL_DATABASE;
                string DATABASE_SOURCE = Config.Default.DATABASE_SOURCE;
                string USERNAME = Config.Default.DATABASE_USER_NAME;
                string PASSWORD = Config.Default.DATABASE_PASSWORD;

                try
                {
                    // All six steps share this connection, built from the configured server,
                    // database and credentials, and the using block disposes it after the last
                    // step.
                    using (SqlConnection cn = new SqlConnection("Data Source=" + DATABASE_SOURCE + ";Initial Catalog=" + DATABASE_NAME + ";Persist Security Info=True;User ID=" + USERNAME + ";Password=" + PASSWORD))
                    {
                        try
                        {
                            npcbatchfile.checkCreateTable(cn);
                        }
                        catch (SqlException e)
                        {
                            // A SqlException from the first step is printed to the console; the
                            // later steps write theirs to the log file with the full exception
                            // text.
                            Console.WriteLine("INFO:" + e);
                        }

                        try
                        {
                            npcbatchfile.checkAMCTable(cn);
                        }
                        catch (SqlException e)
                        {
                            service.WriteToFile("INFO:" + e);
                        }

                        try
                        {
                            npcbatchfile.executeAMC(cn);
                        }
                        catch (SqlException e)
                        {
                            service.WriteToFile("INFO:" + e);
                        }

                        try
                        {
                            npcbatchfile.loadAMCData(cn);
                        }
                        catch (SqlException e)
                        {
                            service.WriteToFile("INFO:" + e);
                        }

                        try
                        {
                            npcbatchfile.createInterfaceTables(cn);
                        }
                        catch (SqlException e)
                        {
                            service.WriteToFile("INFO:" + e);
                        }

                        try
                        {
                            npcbatchfile.runRxTriggerProcedure(cn);
                        }
                        catch (SqlException e)
                        {
                            service.WriteToFile("INFO:" + e);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the message of a non-SQL exception is logged here.
                    service.WriteToFile(ex.Message);
                }
            });
        }

        /// <summary>
        /// These two instances are shared by every call to checkStockTableExits.
        /// </summary>
        private NpcBatchFile npcbatchfile = new NpcBatchFile();
        private ModifyLocalSettings service = new ModifyLocalSettings();
    }
}
