namespace RxSolutionSyncApp.GenericTasks
{
    class DateConverter
    {
    }
}
