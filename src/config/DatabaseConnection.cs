namespace RxSolutionSyncApp.config
{
    /// <summary>
    /// The connection string of the local database, built from Config.Default.
    /// </summary>
    class DatabaseConnection
    {
        public static string getLocalConnectionString()
        {
            return "Data Source=" + Config.Default.DATABASE_SOURCE + ";Initial Catalog=" + Config.Default.LOCAL_DATABASE + ";Persist Security Info=True;User ID=" + Config.Default.DATABASE_USER_NAME + ";Password=" + Config.Default.DATABASE_PASSWORD;
        }
    }
}
