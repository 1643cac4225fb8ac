/*
 * Declares the payment gateway operations the plugin calls: charging a card with or without 3D
 * Secure, refunding or cancelling by transaction, looking up card and bank data by BIN or bank
 * code, and working out installment and commission figures. It also declares hashing of name-value
 * data and a small value store keyed by PaymentSessionField.
 */
using Sylebex.Plugin.Payment.Services.Data;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Core.Data;
using Nop.Core.Domain.Payments;
using Nop.Core.Plugins;
using Nop.Services.Authentication;
using Nop.Services.Authentication.External;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Tax;
using Nop.Web.Framework.Controllers;
using Newtonsoft.Json.Linq;

namespace Sylebex.Plugin.Payment.Services
{
    public interface ISylebexApiService
    {
        string Endpoint { get; }
        void ClearCache();
        bool Use3DSecure();
        /// <summary>
        /// Pay3D and Pay take the same request type and return the same response type, so callers
        /// can pick either one after checking Use3DSecure.
        /// </summary>
        SylebexPaymentResponse Pay3D(SylebexPaymentRequest request);
        SylebexPaymentResponse Pay(SylebexPaymentRequest request);
        SylebexResponse Refund(string transaction, decimal amount);
        SylebexResponse Cancel(string transaction);
        CardInfo GetCardInfo(string bin);
        IList<BankInfo> GetAllBank();
        BankInfo GetBankByBin(string bin);
        BankInfo GetBankByCode(string bank);
        InstallmentInfo GetInstallmentInfo(string bin, int installmentCount, decimal amount);
        decimal GetCommission(string bin, int installmentCount);
        DefaultBankInfo GetDefaultBankInfo(string bin, int installmentCount);
        string GenerateHash(NameValueCollection data);
        void ResetPaymentInfo();
        /// <summary>
        /// The caller picks T for the value stored under the key, while SetPaymentInfo accepts any
        /// object.
        /// </summary>
        T GetPaymentInfo<T>(PaymentSessionField property);
        void SetPaymentInfo(PaymentSessionField property, object value);
        void Debug(string title, string content);
    }
}
