// Stands in for Kentico 11 (CMS.Ecommerce, CMS.Ecommerce.Web.UI): a plain stand-in of the host program.
using System.Collections.Generic;

namespace CMS.Ecommerce
{
    public class CurrencyInfo
    {
        public string CurrencyCode { get; set; }
    }

    public class ShoppingCartInfo
    {
        public CurrencyInfo Currency { get; set; }
    }

    public class PaymentResultInfo
    {
        public string PaymentDescription { get; set; }

        public bool PaymentIsCompleted { get; set; }

        public bool PaymentIsFailed { get; set; }

        public string PaymentTransactionID { get; set; }
    }

    public class OrderInfo
    {
        public int OrderID { get; set; }

        public PaymentResultInfo OrderPaymentResult { get; set; }
    }

    /// <summary>
    /// The orders that the host saved.
    /// </summary>
    public static class OrderInfoProvider
    {
        private static readonly Dictionary<int, OrderInfo> orders = new Dictionary<int, OrderInfo>();

        public static OrderInfo GetOrderInfo(int orderId)
        {
            OrderInfo order;
            return orders.TryGetValue(orderId, out order) ? order : null;
        }

        public static void SetOrderInfo(OrderInfo order)
        {
            orders[order.OrderID] = order;
        }
    }

    /// <summary>
    /// A gateway that Kentico calls to pay an order directly.
    /// </summary>
    public interface IDirectPaymentGatewayProvider
    {
        PaymentResultInfo ProcessPayment(IDictionary<string, object> paymentData);
    }

    /// <summary>
    /// A payment gateway, working on the order whose OrderId the host sets.
    /// </summary>
    public class CMSPaymentGatewayProvider
    {
        private PaymentResultInfo paymentResult;

        public int OrderId { get; set; }

        /// <summary>
        /// The order's payment result, a new one when it has none.
        /// </summary>
        public PaymentResultInfo PaymentResult
        {
            get
            {
                return paymentResult ?? (paymentResult = OrderInfoProvider.GetOrderInfo(OrderId).OrderPaymentResult ?? new PaymentResultInfo());
            }
        }

        /// <summary>
        /// Saves the payment result on the order.
        /// </summary>
        public void UpdateOrderPaymentResult()
        {
            var order = OrderInfoProvider.GetOrderInfo(OrderId);
            order.OrderPaymentResult = PaymentResult;
            OrderInfoProvider.SetOrderInfo(order);
        }
    }
}

namespace CMS.Ecommerce.Web.UI
{
    /// <summary>
    /// Gives the form by which a payment gateway is configured.
    /// </summary>
    public interface IPaymentGatewayFormFactory
    {
        string GetPaymentGatewayForm(CMSPaymentGatewayProvider provider);
    }

    public class PaymentGatewayFormFactory : IPaymentGatewayFormFactory
    {
        /// <summary>
        /// The path of the control that Kentico would load for the gateway.
        /// </summary>
        public string GetPaymentGatewayForm(CMSPaymentGatewayProvider provider)
        {
            return GetPath(provider);
        }

        /// <summary>
        /// Returns the path of the control for a gateway that this factory knows, null for any other.
        /// </summary>
        protected virtual string GetPath(CMSPaymentGatewayProvider provider)
        {
            return null;
        }
    }
}
