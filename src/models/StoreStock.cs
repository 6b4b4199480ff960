namespace RxSolutionSyncApp.models
{
    class StoreStock
    {
    }
}
