using System;
using System.Collections.Generic;
using Sylebex.Plugin.Payment.Services.Data;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.IO;
using System.Text;
using System.Globalization;
using System.Web;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Services.Logging;
using System.Security.Cryptography;
using Sylebex.Plugin.Payment.Models;
using InstallmentInfo = Sylebex.Plugin.Payment.Services.Data.InstallmentInfo;


namespace Sylebex.Plugin.Payment.Services
{
    public class SylebexApiService : ISylebexApiService
    {
        #region Fields

        protected readonly SylebexSettings _sylebexSettings;
        protected readonly IWorkContext _workContext;
        protected readonly IWorkContext _httpContext;
        protected readonly ICacheManager _cacheManager;
        protected readonly ILogger _logger;

        #endregion

        #region Ctor

        public SylebexApiService(SylebexSettings settings, IWorkContext workContext, IWorkContext httpContext, ICacheManager cacheManager, ILogger logger)
        {
            this._sylebexSettings = settings;
            this._workContext = workContext;
            this._httpContext = httpContext;
            this._cacheManager = cacheManager;
            this._logger = logger;
        }

        #endregion

        #region ISylebexApiService Members

        public string Endpoint
        {
            get { return _sylebexSettings.ApiEndpoint; }
        }

        #region Cache helper methods 

        /// <summary>
        /// Retrieve all cached obj. by key (from action)
        /// If no cache return value by retrieved by function action
        /// </summary>
        /// <typeparam name="T">obj. type</typeparam>
        /// <param name="key">key for obj. cache</param>
        /// <param name="acquire">function action for retreving obj.</param>
        /// <returns></returns>
        protected virtual T GetFromCache<T>(string key, Func<T> acquire)
            where T : class
        {
            // One dictionary per user session holds every cached lookup and the payment state. The
            // "Timestamp" entry is written but never checked, so entries stay until ClearCache or
            // the session ends. This needs a live HttpContext with session state enabled.
            var cache = HttpContext.Current.Session[typeof(SylebexApiService).Name] as Dictionary<string, object>;
            if (cache == null)
            {
                cache = new Dictionary<string, object> { { "Timestamp", DateTime.Now } };
                HttpContext.Current.Session[typeof(SylebexApiService).Name] = cache;
            }

            // The acquire result is stored even when it is null or empty, so a failed lookup is
            // never retried during the session.
            if (!cache.ContainsKey(key))
                cache[key] = acquire();

            return cache[key] as T;
        }

        /// <summary>
        /// Reset service cache (clear cached objects)
        /// </summary>
        public void ClearCache()
        {
            // Dropping the whole dictionary also removes "PaymentInfo", so the session payment
            // state is lost together with the lookup caches.
            HttpContext.Current.Session[typeof(SylebexApiService).Name] = null;
            this.Debug("cache has been cleared", "");
        }

        #endregion

        /// <summary>Return card information (binding bank, is support installment, bank issuer)
        /// </summary>
        /// <param name="bin">BIN number</param>
        /// <returns>credit card extra information</returns>
        public CardInfo GetCardInfo(string bin)
        {
            bool enableInstallment = _sylebexSettings.EnableInstallment;
            // The key includes the installment setting, so turning that setting on or off does not
            // return a list cached under the other mode.
            return GetFromCache(String.Format("CardInfo_{0}_{1}", bin, enableInstallment), () =>
                {
                    var parameters = new NameValueCollection();
                    parameters.Add("bin", bin);
                    parameters.Add("get_param", "installments");
                    var response = SendRequest("Get", parameters);

                    var cardInfo = new CardInfo();
                    try
                    {
                        dynamic jsonObj = response.JsonObject;
                        var brand = jsonObj.card;
                        var bank = jsonObj.data[0].installments;
                        foreach (var i in bank)
                        {
                            int count = Convert.ToInt32(i.count);
                            // When installments are disabled, only the single-payment row is kept.
                            if (!enableInstallment && count != 1) 
                                continue;
                            // The API sends commission as a percent string. For example, "2.5%"
                            // becomes 0.025, rounded to 6 decimals.
                            double commission = double.Parse(Convert.ToString(i.commission).Replace("%", ""), CultureInfo.InvariantCulture) / 100;
                            InstallmentItem item = new InstallmentItem();
                            item.Count = Convert.ToInt32(i.count);
                            item.Commission = Math.Round(commission, 6);                            
                            cardInfo.Installments.Add(item);
                        }

                        if (brand != null)
                        {
                            cardInfo.Bin = bin;
                            cardInfo.Brand = brand.brand;
                            cardInfo.BankCode = brand.bank_id;
                            cardInfo.Issuer = brand.issuer;
                            cardInfo.Type = brand.type;
                        }
                    }
                    catch (Exception e)
                    {
                        // not worry...
                    }
                    return cardInfo;
                });
        }

        /// <summary>Return all banks information
        /// </summary>
        /// <returns>banks</returns>
        public IList<BankInfo> GetAllBank()
        {
            return GetFromCache("Banks", () =>
                {
                    var result = new List<BankInfo>();
                    var parameters = new NameValueCollection();
                    // This cache key does not include the settings, so the bank list stays the
                    // same for the whole session.
                    parameters.Add("get_param", "Installments");
                    parameters.Add("one_shot_commission", "0");
                    var response = SendRequest("Get", parameters);
                    dynamic jsonObj = response.JsonObject;

                    foreach (var i in jsonObj.data)
                    {
                        var info = new BankInfo
                        {
                            Name = i.bank,
                            Code = i.bank,
                            Gateway = i.gateway,
                            Image = i.image,
                            Support3D = Convert.ToBoolean(i.has3d),
                            Installments = new List<Installment>()
                        };
                        foreach (var o in i.installments)
                        {
                            string commission = Convert.ToString(o.commission);
                            // A missing commission is treated as 0%. For example, "3%" becomes
                            // 0.03.
                            if (string.IsNullOrWhiteSpace(commission))
                                commission = "0%";
                            var item = new Installment
                            {
                                Count = o.count,
                                Commission = SylebexHelper.ToDecimal(commission.Replace("%", ""))/100
                            };
                            info.Installments.Add(item);
                        }
                        result.Add(info);
                    }

                    return result;
                });
        }

        /// <summary>Return bank by bank code
        /// </summary>
        /// <param name="bank">bank code</param>
        /// <returns>bank information</returns>
        public BankInfo GetBankByCode(string bank)
        {
            var banks = GetAllBank();
            foreach (var item in banks)
                if (item.Name == bank) return item;
            // When nothing matches, an empty bank with an empty installment list is returned
            // instead of null, so callers get a commission of 0.
            return new BankInfo { Installments = new List<Installment>() };
        }

        /// <summary>Return bank by bin number
        /// </summary>
        /// <param name="bin">BIN number</param>
        /// <returns>bank information</returns>
        public BankInfo GetBankByBin(string bin)
        {
            var cardInfo = GetCardInfo(bin);
            return GetBankByCode(cardInfo.BankCode);
        }

        /// <summary>Return installment information by bin, installment count and amount
        /// </summary>
        /// <param name="bin">BIN number</param>
        /// <param name="installmentCount">installment count</param>
        /// <param name="amount">sales amount</param>
        /// <returns>installment information</returns>
        public InstallmentInfo GetInstallmentInfo(string bin, int installmentCount, decimal amount)
        {
            var bankInfo = GetBankByBin(bin);
            var result = new InstallmentInfo
                {
                    Commission = decimal.Zero,
                    Amount = amount,
                    Bank = bankInfo.Code,
                    Count = installmentCount,
                    Gateway = bankInfo.Gateway,
                    Image = bankInfo.Image,
                    Support3D = bankInfo.Support3D
                };
            foreach (var item in bankInfo.Installments)
            {
                    // Commission stays 0 when the bank offers no row for the requested count.
                    if (item.Count == installmentCount)
                    {
                        result.Commission = item.Commission;
                        break;
                    }
            }
            return result;
        }

        /// <summary>Return commission
        /// </summary>
        /// <param name="bin">BIN number</param>
        /// <param name="installmentCount">installment count</param>
        /// <returns>commission</returns>
        public decimal GetCommission(string bin, int installmentCount)
        {
            // A single payment goes through the cached default-bank lookup. Other counts are
            // computed fresh each time.
            if (installmentCount == 1)
            {
                var info = GetDefaultBankInfo(bin, installmentCount);
                return info.Comission;
            }

            var installmentInfo = GetInstallmentInfo(bin, installmentCount, decimal.Zero);
            return installmentInfo.Commission;
        }

        /// <summary>Return default bank
        /// </summary>
        /// <param name="bin">BIN number</param>
        /// <param name="installmentCount">installment count</param>
        /// <returns>default bank</returns>
        public DefaultBankInfo GetDefaultBankInfo(string bin, int installmentCount)
        {
            return GetFromCache(String.Format("DefaultBank_{0}_{1}", bin, installmentCount), () =>
                {
                    var result = new DefaultBankInfo
                        {
                            Installment = installmentCount
                        };
                    var installmentInfo = GetInstallmentInfo(bin, installmentCount, decimal.Zero);
                    result.Support3D = installmentInfo.Support3D;
                    result.Comission = installmentInfo.Commission;
                    return result;
                });
        }

        /// <summary>
        /// Execute pay operation
        /// </summary>
        /// <param name="request">payment parameters</param>
        /// <returns>pay operation response</returns>
        public SylebexPaymentResponse Pay(SylebexPaymentRequest request)
        {
            var data = request.ToNameValueCollection(false);
            var response = SendRequest("Sale", data);
            return new SylebexPaymentResponse(response);
        }

        /// <summary>
        /// Execute pay3d operation
        /// </summary>
        /// <param name="request">payment parameters</param>
        /// <returns>pay3d operation response</returns>
        public SylebexPaymentResponse Pay3D(SylebexPaymentRequest request)
        {
            var data = request.ToNameValueCollection(true);

            // use3d is added after ToNameValueCollection(true) and before SendRequest, so it is
            // included in the hash.
            data.Add("use3d", "1");
            var response = SendRequest("Sale", data);
            var result = new SylebexPaymentResponse(response);

            if (result.Is3DResponse)
                return result;
            
            // A sale that does not come back as a 3-D Secure response throws, and the raw API body
            // is kept in Data["SylebexResponse"] for the caller.
            var e = new Exception(response.Message);
            e.Data.Add("SylebexResponse", response.RawContent);
            throw e;
        }

        /// <summary>
        /// Execute refund operation
        /// </summary>
        /// <param name="transaction">transaction number of the order</param>
        /// <param name="amount">amount to be refunded</param>
        /// <returns>refund operation response</returns>
        public SylebexResponse Refund(string transaction, decimal amount)
        {
            if (String.IsNullOrEmpty(transaction))
                throw new ArgumentNullException("transaction");

            // Amounts are rounded to 2 decimals before sending, so an amount below 0.005 passes
            // this check but is sent as zero.
            if (amount <= decimal.Zero)
                throw new Exception("The refunded amount should be greator than 0");

            var total = SylebexHelper.ToString(Math.Round(amount, 2), true);

            var data = new NameValueCollection();
            data.Add("total", total);
            data.Add("transaction_id", transaction);
            return SendRequest("Return", data);
        }

        /// <summary>
        /// Execute cancel operation
        /// </summary>
        /// <param name="transaction">transaction number of the order</param>
        /// <returns>cancel operation response</returns>
        public SylebexResponse Cancel(string transaction)
        {
            if (String.IsNullOrEmpty(transaction))
                throw new ArgumentNullException("transaction");

            var data = new NameValueCollection();
            data.Add("transaction_id", transaction);
            return SendRequest("Cancel", data);
        }

        /// <summary>Clear payment information
        /// </summary>
        public void ResetPaymentInfo()
        {
            // The session info object is changed in place, so the changes last without being
            // stored again.
            var info = GetFromCache("PaymentInfo", () => new SylebexSessionInfo());
            info.Set(PaymentSessionField.Bin, null);
            info.Set(PaymentSessionField.BankCode, null);
            info.Set(PaymentSessionField.Gateway, null);
            info.Set(PaymentSessionField.Comission, 0);
            info.Set(PaymentSessionField.Installment, 1);
            // The 3-D Secure flag starts from the force setting rather than false.
            info.Set(PaymentSessionField.Use3D, _sylebexSettings.Force3DSecure);
            info.Set(PaymentSessionField.Html3DResponse, null);
        }

        /// <summary>
        /// Save value of per key field for feature use
        /// </summary>
        /// <param name="property">payment session feild key</param>
        /// <param name="value">payment session feild value</param>
        public void SetPaymentInfo(PaymentSessionField property, object value)
        {
            var info = GetFromCache("PaymentInfo", () => new SylebexSessionInfo());
            info.Set(property, value);
        }

        /// <summary>
        /// Retrieve value of per key
        /// </summary>
        /// <typeparam name="T">payment session feild type</typeparam>
        /// <param name="property">payment session field key</param>
        /// <returns>stored value</returns>
        public T GetPaymentInfo<T>(PaymentSessionField property)
        {
            var info = GetFromCache("PaymentInfo", () => new SylebexSessionInfo());
            return info.Get<T>(property);
        }

        /// <summary>Check using 3DS for process payment.
        /// If force3dsecure no needs to check installment and debit card. otherwise check is3d, type and installment
        /// </summary>
        /// <returns>If using 3DS true otherwise false</returns>
        public bool Use3DSecure()
        {
            var bin = GetPaymentInfo<string>(PaymentSessionField.Bin);
            var enable3d = GetPaymentInfo<bool>(PaymentSessionField.Use3D);
            // Forced 3-D Secure takes effect before any card lookup, so it still applies when no
            // BIN is stored.
            if (_sylebexSettings.Force3DSecure)
                return true;
            var card = GetCardInfo(bin);
            if ((card.Type?.ToLower() == "debit") && (_sylebexSettings.Force3DForDebit))
                return true;
            return (enable3d && _sylebexSettings.Enable3DSecure);
        }
        #endregion

        /// <summary>
        /// Send request to api
        /// </summary>
        /// <param name="op">command name</param>
        /// <param name="data">request parameters</param>
        /// <returns>operation response</returns>
        protected virtual SylebexResponse SendRequest(string op, NameValueCollection data)
        {
            //hazırladığımız parametreleri NameValueCollection yapısına dönüştürdük
            var parameters = new NameValueCollection(data);
            //type değerini ekledik
            parameters.Add("type", op);
            //sylebex tarafından size sağlanan Merchant değerini buraya ekliyorsunuz.
            parameters.Add("merchant", _sylebexSettings.ApiUsername);
            //mağaza olarak kullandığımız dilin kısaltmasını da buraya ekliyorsunuz.
            parameters.Add("language", _workContext.WorkingLanguage.UniqueSeoCode.ToLower());
            
            //clientIp
            parameters.Add("client_ip", HttpContext.Current.Request.UserHostAddress);
            
            //hash değerimizi hesaplıyorsunuz.
            var hash = Hash(_sylebexSettings.ApiPassword, ref parameters);
            //çıkan sonucu paremetreye ekliyorsunuz.
            parameters.Add("hash", hash);

            //apiye erteligimiz komut dönüyoruz.
            var command = op;
            // The get_param is kept in the posted data and also joined to the command for logging
            // and debug titles only, e.g. "Get/installments". The endpoint URL does not change.
            if (!String.IsNullOrEmpty(data["get_param"]))
                command = String.Format("{0}/{1}", command, data["get_param"]);
            //istek parametreleri loglanıyor
            if (_sylebexSettings.EnableDebugging)
                LogRequest(command, parameters);
            //parametreleri göndiriyorsunuz
            using (var client = new WebClient())
            {
                string raw = null;
                try
                {
                    //response olarak gelen değer ise raw değişkenine atanıyor
                    //raw değişkeni json formatında olduğu için API için başlangıçta belirlediğimiz gibi Newtonsoft.Json kütüphanesi kullandık

                    //istekte bulunuluyor    
                    raw = Encoding.UTF8.GetString(client.UploadValues(Endpoint, parameters));
                }
                catch (WebException e)
                {
                    // An HTTP error status still carries a JSON body from the API, so it is read
                    // and parsed like a normal reply. e.Response is null when there is no response
                    // at all, such as a DNS or connection failure, and that error is passed on.
                    if (e.Response == null)
                        throw;
                    using (var errorResponse = e.Response)
                    using (var reader = new StreamReader(errorResponse.GetResponseStream()))
                        raw = reader.ReadToEnd();
                }
                var response = SylebexResponse.Parse(raw);
                // 3-D Secure replies are not written to the debug log.
                if (!response.Is3DResponse)
                    Debug(String.Format("rseponse command '{0}'", command), raw);
                return response;
            }

        }

        /// <summary>
        /// Generate hash value
        /// </summary>
        /// <param name="data">parameters</param>
        /// <returns>hash</returns>
        public virtual string GenerateHash(NameValueCollection data)
        {
            var collection = new NameValueCollection(data);
            return Hash(_sylebexSettings.ApiPassword, ref collection);
        }

        /// <summary>
        /// Hash algorithm of sylebex
        /// </summary>
        /// <param name="password">hash key</param>
        /// <param name="collection">order parameters</param>
        /// <returns>order hash</returns>
        protected virtual string Hash(string password, ref NameValueCollection collection)
        {
            // Signature: sort keys case-insensitively, then for each non-empty value append its
            // length and the value, and HMAC-SHA1 that string with the API password into lowercase
            // hex. Example: values "Sale" and "12" give "4Sale212". Keys or values added after
            // this call are not covered by the hash.
            var hashString = new StringBuilder();

            // Only keys are sorted; several values under one key keep their insertion order. Keys
            // that differ only in case keep their original relative order, because OrderBy is
            // stable.
            var keys = collection.AllKeys
                .OrderBy(x => x.ToLower());
                
            var values = keys.SelectMany(collection.GetValues, (k, v) => new { key = k, value = v });

            foreach (var entry in values)
            {
                // Empty values add nothing to the signed string, so a parameter sent with an empty
                // value leaves the hash unchanged.
                if (String.IsNullOrEmpty(entry.value))
                    continue;
                hashString.Append(entry.value.Length);
                hashString.Append(entry.value);
            }
            byte[] byteKey = Encoding.UTF8.GetBytes(password);
            byte[] byteValue = Encoding.UTF8.GetBytes(hashString.ToString());

            byte[] hashBytes;
            using (var hmacsha1 = new HMACSHA1(byteKey))
                hashBytes = hmacsha1.ComputeHash(byteValue);

            var result = BitConverter.ToString(hashBytes);

            return result.Replace("-", "").ToLower();
        }

        /// <summary>
        /// it logs the request parameters
        /// </summary>
        /// <param name="op">command name</param>
        /// <param name="request">parameters</param>
        protected void LogRequest(string op, NameValueCollection request)
        {
            // Card number and CVC are masked in the log. A number of up to 4 characters is logged
            // as is.
            var data = request.AllKeys
                .Select(x =>
                {
                    string val = request[x];

                    if (String.IsNullOrEmpty(val))
                        val = "(null)";
                    else if (x == "cc_number" && val.Length > 4)
                        val = new String('*', val.Length - 4) + val.Substring(val.Length - 4);
                    else if (x == "cc_cvc")
                        val = new String('*', val.Length);

                    return new KeyValuePair<string, object>(x, val);
                })
                .ToList();

            var json = JsonConvert.SerializeObject(data);
            Debug(String.Format("request command '{0}'", op), json);
        }

        /// <summary>
        /// if debuging is enabled logs the debug inforation
        /// </summary>
        /// <param name="title">title of log entry</param>
        /// <param name="content">log value</param>
        public void Debug(string title, string content)
        {
            // Nothing is written unless debugging is on, whatever the caller passes.
            if (_sylebexSettings.EnableDebugging)
            {
                _logger.InsertLog(Nop.Core.Domain.Logging.LogLevel.Debug, String.Format("Sylebex Debug: {0}", title), content);
            }
        }


    }
}
