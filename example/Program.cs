using System;
using System.Collections.Generic;
using System.IO;
using CMS.Core;
using CMS.DataEngine;
using CMS.Ecommerce;
using CMS.Ecommerce.Web.UI;
using CMS.Helpers;
using CMS.SiteProvider;
using SagePayPaymentGateway.FormHandling;

namespace GarneVia.SagePay.Example
{
    /// <summary>
    /// Does Kentico's part on the stand-in, then goes through the plug-in's jobs, printing each result.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Kentico's part: database and schema, site, request, settings keys, cart and order.
            var database = Path.Combine(Path.GetTempPath(), "sagepay-example.db");
            // File.Delete does nothing when the file is missing, so every run starts from an empty
            // database before the schema script creates the table.
            File.Delete(database);
            ConnectionHelper.ConnectionString = "Data Source=" + database;
            ConnectionHelper.ExecuteQuery(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SagePayTransactions.sql")));
            SiteContext.CurrentSiteID = 1;
            RequestContext.CurrentDomain = "shop.example.com";
            RequestContext.CurrentScheme = "https";
            SettingsKeyInfoProvider.SetValue("GarneViaSagePayVendorName", 1, "garnevia");
            SettingsKeyInfoProvider.SetValue("GarneViaSagePayNotifyUrl", 1, "~/sagepay/notify");
            SettingsKeyInfoProvider.SetValue("GarneViaSagePayLiveMode", 1, false);
            SettingsKeyInfoProvider.SetValue("GarneViaSagePayUseTokenMode", 1, true);
            SettingsKeyInfoProvider.SetValue("GarneViaSagePayOrderConfirmationUrl", 1, "~/order/confirmed");
            SettingsKeyInfoProvider.SetValue("GarneViaSagePayUseProxy", 1, false);
            // CMSDBVersion is a global key (site 0); the tests expect its major part, 11, to come
            // back as KenticoMajorVersion.
            SettingsKeyInfoProvider.SetValue("CMSDBVersion", 0, "11.0.6522");
            var cart = new ShoppingCartInfo { Currency = new CurrencyInfo { CurrencyCode = "GBP" } };
            // The order must exist before the gateway runs, because
            // CMSPaymentGatewayProvider.PaymentResult reads it by OrderId and fails on a null
            // order.
            OrderInfoProvider.SetOrderInfo(new OrderInfo { OrderID = 1001 });

            var gateway = new SagePayGateway { OrderId = 1001 };
            gateway.ProcessPayment(new Dictionary<string, object>());
            Console.WriteLine("ProcessPayment: {0}", OrderInfoProvider.GetOrderInfo(1001).OrderPaymentResult.PaymentDescription);

            Console.WriteLine("Payment form: {0}", Service.Resolve<IPaymentGatewayFormFactory>().GetPaymentGatewayForm(gateway));

            var settings = DataAccess.GetSagePaySettingsKeys(cart);
            Console.WriteLine("Settings: vendor {0}, {1}, {2}, notify {3}, confirm {4}, token mode {5}, bypass proxy {6}, Kentico {7}", settings.VendorName, settings.ConnectTo, settings.Currency, settings.YourSiteFQDN + settings.NotificationPage, settings.YourSiteFQDN + settings.PaymentConfirmationPage, settings.TokenMode, settings.ByPassSagePayProxyPage, settings.KenticoMajorVersion);

            // Format B wraps the Guid in braces, as the VPSTxId below is wrapped; the tests expect
            // ids and tokens to be stored without them.
            var token = Guid.NewGuid().ToString("B");
            Console.WriteLine("InsertTransaction REGISTRATION: {0}", DataAccess.InsertTransaction(new SagePayTransaction { VendorTxCode = "GV-1001", TxType = "PAYMENT", VPSTxId = "{2C3D2E7B-2F4A-4D4E-9C1B-0A7E5B1C2D3E}", Status = "OK", OrderID = 1001, SiteID = 1, CustomerID = 5, TransactionSource = "REGISTRATION" }));
            Console.WriteLine("InsertTransaction NOTIFICATION-TOKEN: {0}", DataAccess.InsertTransaction(new SagePayTransaction { VendorTxCode = "GV-1001", Token = token, CardType = "VISA", Last4Digits = "4242", Status = "OK", OrderID = 1001, SiteID = 1, CustomerID = 5, TransactionSource = "NOTIFICATION-TOKEN" }));

            var existing = DataAccess.CheckForExistingTransaction(1001);
            Console.WriteLine("CheckForExistingTransaction: {0} {1} VPSTxId {2}", existing.VendorTxCode, existing.TransactionSource, existing.VPSTxId);
            Console.WriteLine("GetTransaction: token {0}", DataAccess.GetTransaction("GV-1001", "NOTIFICATION-TOKEN").Token);
            Console.WriteLine("GetTransactionOrderID: {0}; GetOrderInfo: order {1}", DataAccess.GetTransactionOrderID("GV-1001"), DataAccess.GetOrderInfo("GV-1001").OrderID);
            Console.WriteLine("GetToken: {0}", DataAccess.GetToken(1, 5, "OK"));
            var card = DataAccess.GetPaymentCardDetailsForTokenTransaction(token);
            Console.WriteLine("GetPaymentCardDetailsForTokenTransaction: {0} ending {1}", card["CardType"], card["Last4Digits"]);

            gateway.ProcessDirectPaymentReply(true, existing.VPSTxId);
            var result = OrderInfoProvider.GetOrderInfo(1001).OrderPaymentResult;
            Console.WriteLine("ProcessDirectPaymentReply: {0}, completed {1}, transaction {2}", result.PaymentDescription, result.PaymentIsCompleted, result.PaymentTransactionID);

            // Arguments are evaluated left to right, so the token is removed before GetToken runs,
            // and its null result prints as none.
            Console.WriteLine("RemoveToken: {0}; GetToken: {1}", DataAccess.RemoveToken(1, 5, "OK"), DataAccess.GetToken(1, 5, "OK") ?? "none");
        }
    }
}
