using Newtonsoft.Json;

namespace AWS.Web.Repository
{
    public static class JSON
    {
        /// <summary>
        /// Copies an object into another type by serializing it and reading the JSON back.
        /// </summary>
        public static T CloneAs<T>(object source)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source));
        }
    }
}
