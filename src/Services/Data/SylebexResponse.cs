/*
 * Turns a raw gateway JSON string into a response object that callers can read but not change.
 * Parse starts from default values, copies the known fields from the dynamically deserialized
 * JSON, and marks the result as failed on any exception instead of throwing.
 */
using Newtonsoft.Json;
using System;

namespace Sylebex.Plugin.Payment.Services.Data
{
    public class SylebexResponse
    {
        public bool Success { get; protected set; }
        /// <summary>
        /// Derived from Success, so it always mirrors it.
        /// </summary>
        public bool HasError { get { return !Success; } }
        public bool Is3DResponse { get; protected set; }
        public string ErrorCode { get; protected set; }
        public string Message { get; protected set; }
        public string Status { get; protected set; }
        public string TransactionId { get; protected set; }

        public DateTime Time { get; protected set; }
        public string RawContent { get; protected set; }
        public string Html { get; protected set; }
        public dynamic JsonObject { get; protected set; }

        public static SylebexResponse Parse(string response)
        {
            var result = new SylebexResponse
            {
                RawContent = response,
                Time = DateTime.Now,
                Success = true,
                Is3DResponse = false,
                Status = "Ok",
                Message = ""
            };

            try
            {
                dynamic objResponse = JsonConvert.DeserializeObject(response);
                result.JsonObject = objResponse;

                // A missing status field counts as failure, but Status stays "Ok" because only the
                // catch block changes it.
                result.Success = objResponse.status != null ? Convert.ToBoolean(objResponse.status) : false;
                result.Message = objResponse.ErrorMSG == null ? null : objResponse.ErrorMSG.ToString();
                result.ErrorCode = objResponse.ErrorCode == null ? null : objResponse.ErrorCode.ToString();


                result.TransactionId = objResponse.transaction_id == null ? null : objResponse.transaction_id.ToString();
                result.Html = objResponse.html == null ? null : objResponse.html.ToString();
                // An html field that is present, even when empty, flags a 3D response.
                result.Is3DResponse = result.Html != null;

                if(objResponse.time != null)
                {
                    try
                    {
                        // If time is absent or doesn't match this exact format, Time keeps the
                        // DateTime.Now value taken at parse time.
                        result.Time = DateTime.ParseExact(objResponse.time.ToString(), "dd-MM-yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch(Exception)
                    {

                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when the JSON is malformed or a member access fails; RawContent keeps
                // the input, and fields set before the failure keep their values.
                result.Success = false;
                result.Status = "Error";
                result.Message = ex.Message;
                result.ErrorCode = "0";
            }

            return result;
        }
    }
}
