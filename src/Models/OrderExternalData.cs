namespace SailPlayPlugin.App.Models
{
    /// <summary>
    /// Envelope of a value stored in an order's external data.
    /// </summary>
    public class OrderExternalData<T>
    {
        public T Data { get; set; }
    }
}
