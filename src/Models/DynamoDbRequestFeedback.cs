namespace AWS.Web.Models
{
    public class DynamoDbRequestFeedback<T>
    {
        public bool Success { get; set; }
        public string Status { get; set; }
        public double? TCU { get; set; }
        public double? RCU { get; set; }
        public double? WCU { get; set; }
        public T Data { get; set; }
    }
}
