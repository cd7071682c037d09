namespace SyncClient
{
    public partial class SyncClient
    {
    }
}
