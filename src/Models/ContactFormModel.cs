using Newtonsoft.Json;

namespace AWS.Web.Models
{
    public class ContactFormModel
    {
        /// <summary>
        /// Stored as the item's hash key "ID". Named "ID" in JSON too, so a Document cloned from
        /// the model carries it under the name that AddAsync overwrites.
        /// </summary>
        [JsonProperty("ID")]
        public string Key { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        public string Comments { get; set; }
    }
}
