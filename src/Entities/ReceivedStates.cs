namespace Entities.Entities
{
    /// <summary>
    /// Order.ReceivedState values; an order with no state yet is new.
    /// </summary>
    public enum ReceivedStates
    {
        InProcess = 1
    }
}
