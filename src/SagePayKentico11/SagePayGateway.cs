using CMS.Ecommerce;
using System.Collections.Generic;
using CMS.DataEngine;
using System.Web;
using CMS.Helpers;
using CMS.SiteProvider;
using SagePayPaymentGateway;
using CMS.Ecommerce.Web.UI;
using CMS;

[assembly: RegisterImplementation(typeof(IPaymentGatewayFormFactory), typeof(GarneVia.SagePay.SagePayGatewayFormFactory))]

namespace GarneVia.SagePay
{
    /// <summary>
    /// SagePay Payment gateway
    /// </summary>
    public class SagePayGateway : CMSPaymentGatewayProvider, IDirectPaymentGatewayProvider
    {
        /// <summary>
        /// Process payment for external supplier.
        /// </summary>
        /// <returns>The payment result</returns>
        public PaymentResultInfo ProcessPayment(IDictionary<string, object> paymentData)
        {
            // This event is called after order is created so we can say that payment is awaiting approval
            PaymentResult.PaymentDescription = "Awaiting payment via SagePay";
            // Saves the awaiting description on the order before any reply arrives from SagePay.
            UpdateOrderPaymentResult();

            return PaymentResult;
        }

        /// <summary>
        /// Handle reply from the payment gateway.
        /// </summary>
        /// <param name="success">Indicates if the payment was successful</param>
        /// <param name="transactionId">Reply transaction identifier</param>
        public void ProcessDirectPaymentReply(bool success, string transactionId)
        {
            // Only a successful reply records the transaction identifier, and a failed one leaves
            // it unset.
            if (success)
            {
                PaymentResult.PaymentIsCompleted = true;
                PaymentResult.PaymentDescription = "Payment Complete";
                PaymentResult.PaymentTransactionID = transactionId;
            }
            else
            {
                PaymentResult.PaymentIsFailed = true;
                PaymentResult.PaymentDescription = "Payment Failed";
            }

            // Persists the completed or failed state on the order in both branches.
            UpdateOrderPaymentResult();
        }
    }

    /// <summary>
    /// Special form factory to provide own form to configure SagePay gateway.
    /// </summary>
    public class SagePayGatewayFormFactory : PaymentGatewayFormFactory
    {
        /// <summary> 
        /// Returns path of the control used to configure given payment gateway.
        /// </summary>
        protected override string GetPath(CMSPaymentGatewayProvider provider)
        {
            // Only SagePay gets the custom configuration control, and every other provider keeps
            // the base form.
            if (provider is SagePayGateway)
            {
                return "~/CMSModules/SagePay/SagePayGatewayForm.ascx";
            }

            return base.GetPath(provider);
        }
    }
}
