/*
 * FluentValidation rules for the card form model. Each rule validates a trimmed expression rather
 * than a property, so OverridePropertyName puts each error back under the form field it belongs
 * to. The card number must pass the credit-card check and the security code must be three or four
 * digits. The holder name and both expiry parts must be non-blank, and the installment must
 * compare at least "1" as text.
 */
using FluentValidation;
using Sylebex.Plugin.Payment.Models;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;
using System;

namespace Sylebex.Plugin.Payment.Validators
{
    public class PaymentInfoValidator : AbstractValidator<PaymentInfoModel>
    {
        public PaymentInfoValidator(ILocalizationService localizationService)
        {
            // Each rule trims the value, so whitespace-only input fails NotEmpty; a null property
            // reads as empty.
            RuleFor(x => (x.CardholderName ?? "").Trim())
             .NotEmpty()
             .WithMessage(localizationService.GetResource("Payment.CardholderName.Required"))
             .OverridePropertyName("CardholderName");

            // IsCreditCard ignores spaces and dashes, requires only digits and applies the Luhn
            // checksum.
            RuleFor(x => (x.CardNumber ?? "").Trim())
                .IsCreditCard()
                .WithMessage(localizationService.GetResource("Payment.CardNumber.Wrong"))
                .OverridePropertyName("CardNumber");

            // Example: "123" and "1234" pass, while "12", "12a" and an empty value fail, since the
            // empty string does not match.
            RuleFor(x => (x.CardCode ?? "").Trim())
                .Matches("^[0-9]{3,4}$")
                .WithMessage(localizationService.GetResource("Payment.CardCode.Wrong"))
                .OverridePropertyName("CardCode");

            // Only presence is checked for the expiry fields, not their range or whether the date
            // has passed.
            RuleFor(x => (x.ExpireMonth ?? "").Trim())
                .NotEmpty()
                .WithMessage(localizationService.GetResource("Payment.ExpireMonth.Required"))
                .OverridePropertyName("ExpireMonth");

            RuleFor(x => (x.ExpireYear ?? "").Trim())
                .NotEmpty()
                .WithMessage(localizationService.GetResource("Payment.ExpireYear.Required"))
                .OverridePropertyName("ExpireYear");

            // This is a string comparison, not a numeric one: "0" sorts before "1" and fails, while
            // "10" sorts after it and passes.
            RuleFor(x => x.Installment.ToString().Trim())
                  .GreaterThanOrEqualTo("1")
                  .WithMessage(localizationService.GetResource("Sylebex.Installments.Invalid"))
                  .OverridePropertyName("Installment");
        }
    }
}
