/*
 * Holds the status of one transaction read from JSON. Each property is bound to a snake_case key
 * through Newtonsoft.Json attributes. A key that is missing from the payload leaves its string
 * property null.
 */
using Newtonsoft.Json;

namespace Sylebex.Plugin.Payment.Services.Data
{
    public class CheckTransactionResponse
    {
        [JsonProperty(propertyName: "process_type")]
        public string ProcessType { get; set; }
        [JsonProperty(propertyName: "given_id")]
        public string GivenId { get; set; }
        [JsonProperty(propertyName: "type")]
        public string Type { get; set; }
        [JsonProperty(propertyName: "conversation_id")]
        public string ConversationId { get; set; }
        [JsonProperty(propertyName: "result_code")]
        public string ResultCode { get; set; }
        [JsonProperty(propertyName: "result_message")]
        public string ResultMessage { get; set; }
        [JsonProperty(propertyName: "result_detail")]
        public string ResultDetail { get; set; }
        [JsonProperty(propertyName: "end_of_day")]
        public string EndOfDay { get; set; }
        /// <summary>
        /// This is the only non-string field, so it stays 0 when three_d is absent, and the JSON
        /// value must be convertible to an integer.
        /// </summary>
        [JsonProperty(propertyName: "three_d")]
        public int ThreeD { get; set; }
        [JsonProperty(propertyName: "mother_conversation_id")]
        public string MotherConversationId { get; set; }
    }
}
