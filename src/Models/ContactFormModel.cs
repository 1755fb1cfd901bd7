namespace AWS.Web.Models
{
    public class ContactFormModel
    {
        /// <summary>
        /// Stored as the item's hash key "ID".
        /// </summary>
        public string Key { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        public string Comments { get; set; }
    }
}
