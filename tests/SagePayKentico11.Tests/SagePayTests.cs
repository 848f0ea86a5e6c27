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
using Xunit;

namespace GarneVia.SagePay.Tests
{
    /// <summary>
    /// One test for each job of the plug-in, each on a fresh SQLite database made from the shipped schema.
    /// </summary>
    public class SagePayTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own file name. Tests of
        /// one class run one at a time, so the shared static connection string is not switched
        /// mid-test.
        /// </summary>
        private readonly string database = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        public SagePayTests()
        {
            ConnectionHelper.ConnectionString = "Data Source=" + database;
            ConnectionHelper.ExecuteQuery(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SagePayTransactions.sql")));
        }

        public void Dispose()
        {
            File.Delete(database);
        }

        /// <summary>
        /// Site 1, customer 5 and last digits 4242 are fixed, so lookups such as GetToken(1, 5,
        /// status) match these rows; each insert must report true.
        /// </summary>
        private static void Record(string vendorTxCode, string source, string status, int orderId = 7, string token = null, string cardType = null)
        {
            Assert.True(DataAccess.InsertTransaction(new SagePayTransaction { VendorTxCode = vendorTxCode, TransactionSource = source, Status = status, OrderID = orderId, SiteID = 1, CustomerID = 5, Token = token, CardType = cardType, Last4Digits = "4242" }));
        }

        [Fact]
        public void SettingsComeFromSiteKeysRequestCartAndVersion()
        {
            SiteContext.CurrentSiteID = 1;
            RequestContext.CurrentDomain = "shop.example.com";
            RequestContext.CurrentScheme = "https";
            SettingsKeyInfoProvider.SetValue("GarneViaSagePayVendorName", 1, "garnevia");
            SettingsKeyInfoProvider.SetValue("GarneViaSagePayNotifyUrl", 1, "~/sagepay/notify");
            // This key is given without the ~ on purpose; the expected values show that both this
            // form and the ~/ form of the notify key end up as a path starting with /.
            SettingsKeyInfoProvider.SetValue("GarneViaSagePayOrderConfirmationUrl", 1, "/order/confirmed");
            SettingsKeyInfoProvider.SetValue("GarneViaSagePayProxyPageUrl", 1, "https://proxy.example.com/sagepay");
            SettingsKeyInfoProvider.SetValue("CMSDBVersion", 0, "11.0.6522");
            var cart = new ShoppingCartInfo { Currency = new CurrencyInfo { CurrencyCode = "GBP" } };

            // Live mode and proxy follow the flag and token mode takes the opposite, so the two
            // passes flip every derived value. With true, ConnectTo is LIVE, TokenMode false,
            // StoreToken 0 and ByPassSagePayProxyPage false; with false, each is reversed.
            foreach (var on in new[] { true, false })
            {
                SettingsKeyInfoProvider.SetValue("GarneViaSagePayLiveMode", 1, on);
                SettingsKeyInfoProvider.SetValue("GarneViaSagePayUseTokenMode", 1, !on);
                SettingsKeyInfoProvider.SetValue("GarneViaSagePayUseProxy", 1, on);
                // Assert.Equivalent checks only the members of the anonymous expected object, so
                // settings it omits, such as Apply3DSecure or SagePayMode, go unchecked.
                Assert.Equivalent(new
                {
                    ConnectTo = on ? "LIVE" : "TEST", TokenMode = !on, StoreToken = on ? 0 : 1, ByPassSagePayProxyPage = !on,
                    VendorName = "garnevia", NotificationPage = "/sagepay/notify", PaymentConfirmationPage = "/order/confirmed", Currency = "GBP",
                    YourSiteFQDN = "https://shop.example.com", YourSiteInternalFQDN = "shop.example.com", YourSiteInternalID = "1",
                    SagePayProxyPage = "https://proxy.example.com/sagepay", KenticoMajorVersion = "11"
                }, DataAccess.GetSagePaySettingsKeys(cart));
            }
        }

        [Fact]
        public void InsertTransactionRecordsOneRowWithoutBracesAndFailsWithoutTable()
        {
            Assert.True(DataAccess.InsertTransaction(new SagePayTransaction { VendorTxCode = "GV-1", VPSTxId = "{A1B2}", Token = "{C3D4}" }));

            var rows = ConnectionHelper.ExecuteQuery("SELECT * FROM customtable_SagePayTransactions").Tables[0].Rows;
            Assert.Equal(1, rows.Count);
            // The braces given on the way in are gone from both stored columns.
            Assert.Equal("A1B2", rows[0]["VPSTxId"]);
            Assert.Equal("C3D4", rows[0]["Token"]);

            // With the table gone, the test expects InsertTransaction to report false rather than
            // throw.
            ConnectionHelper.ExecuteQuery("DROP TABLE customtable_SagePayTransactions");
            Assert.False(DataAccess.InsertTransaction(new SagePayTransaction { VendorTxCode = "GV-2" }));
        }

        [Fact]
        public void GetTransactionReadsEveryFieldBackOrNull()
        {
            var recorded = new SagePayTransaction
            {
                VendorTxCode = "GV-3", TxType = "PAYMENT", VPSTxId = "VPS-3", SecurityKey = "KEY", TxAuthNo = 1234, AVSCV2 = "ALL MATCH",
                AddressResult = "MATCHED", PostCodeResult = "MATCHED", CV2Result = "MATCHED", GiftAid = 1, ThreeDSecureStatus = "OK", CAVV = "CAVV",
                RelatedVendorTxCode = "GV-2", Status = "OK", AddressStatus = "NONE", PayerStatus = "VERIFIED", CardType = "VISA", Last4Digits = "4242",
                Token = "T-3", CustomerID = 5, OrderID = 7, SiteID = 1, SiteName = "Shop", SagePayResponse = "Status=OK", CustomerBillingName = "A Buyer",
                TransactionSource = "NOTIFICATION", StatusDetail = "Done"
            };
            Assert.True(DataAccess.InsertTransaction(recorded));

            // Strict equivalence requires every property to match, so each column must survive the
            // round trip, ints included; the same code under another source gives null.
            Assert.Equivalent(recorded, DataAccess.GetTransaction("GV-3", "NOTIFICATION"), true);
            Assert.Null(DataAccess.GetTransaction("GV-3", "REGISTRATION"));
        }

        [Fact]
        public void TransactionGivesItsOrderAndQuoteDoesNoHarm()
        {
            OrderInfoProvider.SetOrderInfo(new OrderInfo { OrderID = 42 });
            // The quote in the vendor code checks that a ' inside the value does not break the
            // lookup by code.
            Record("O'Neill-42", "REGISTRATION", "OK", 42);

            Assert.Equal(42, DataAccess.GetTransactionOrderID("O'Neill-42"));
            Assert.Equal(42, DataAccess.GetOrderInfo("O'Neill-42").OrderID);
            Assert.Equal(0, DataAccess.GetTransactionOrderID("GV-unknown"));
            Assert.Null(DataAccess.GetOrderInfo("GV-unknown"));
        }

        [Fact]
        public void ExistingRegistrationIsFoundUnlessAborted()
        {
            Record("GV-7", "REGISTRATION", "OK", 7);
            Record("GV-8", "REGISTRATION", "OK", 8);
            // An ABORT notification for GV-8 hides its registration, and GV-9 shows that a
            // registration whose status is not OK is ignored, so only order 7 yields a row.
            Record("GV-8", "NOTIFICATION", "ABORT", 8);
            Record("GV-9", "REGISTRATION", "INVALID", 9);

            var existing = DataAccess.CheckForExistingTransaction(7);
            Assert.Equal("GV-7", existing.VendorTxCode);
            Assert.Equal(5, existing.CustomerID);
            Assert.Null(DataAccess.CheckForExistingTransaction(8));
            Assert.Null(DataAccess.CheckForExistingTransaction(9));
        }

        [Fact]
        public void NewestTokenIsGivenUntilRemoved()
        {
            var newest = Guid.NewGuid();
            Record("GV-1", "NOTIFICATION-TOKEN", "OK", token: "{" + Guid.NewGuid() + "}");
            // This token is inserted second, so it is the newest for customer 5. GetToken is
            // expected to give it without braces and in upper case, while Guid.ToString gives
            // lower case.
            Record("GV-2", "NOTIFICATION-TOKEN", "OK", token: "{" + newest + "}");

            Assert.Equal(newest.ToString().ToUpper(), DataAccess.GetToken(1, 5, "OK"));
            Assert.Null(DataAccess.GetToken(1, 6, "OK"));
            Assert.True(DataAccess.RemoveToken(1, 5, "OK"));
            Assert.Null(DataAccess.GetToken(1, 5, "OK"));
        }

        [Fact]
        public void TokenGivesItsCardOrNull()
        {
            Record("GV-1", "NOTIFICATION-TOKEN", "OK", token: "T-1", cardType: "VISA");
            Record("GV-2", "NOTIFICATION-TOKEN", "OK", token: "T-2", cardType: "XYZ");

            // The lookup is expected to work with or without braces and to name card types. VISA
            // reads as Visa Credit, an unknown code as Unknown, and a token with no row gives
            // null.
            var card = DataAccess.GetPaymentCardDetailsForTokenTransaction("{T-1}");
            Assert.Equal("Visa Credit", card["CardType"]);
            Assert.Equal("4242", card["Last4Digits"]);
            Assert.Equal("Unknown", DataAccess.GetPaymentCardDetailsForTokenTransaction("T-2")["CardType"]);
            Assert.Null(DataAccess.GetPaymentCardDetailsForTokenTransaction("T-3"));
        }

        [Fact]
        public void ProcessPaymentSavesAwaitingOnTheOrder()
        {
            OrderInfoProvider.SetOrderInfo(new OrderInfo { OrderID = 81 });
            // The gateway is typed as the interface so that the call goes through
            // IDirectPaymentGatewayProvider.ProcessPayment.
            IDirectPaymentGatewayProvider gateway = new SagePayGateway { OrderId = 81 };

            gateway.ProcessPayment(new Dictionary<string, object>());

            Assert.Equal("Awaiting payment via SagePay", OrderInfoProvider.GetOrderInfo(81).OrderPaymentResult.PaymentDescription);
        }

        [Fact]
        public void ReplySavesCompletedOrFailedOnTheOrder()
        {
            OrderInfoProvider.SetOrderInfo(new OrderInfo { OrderID = 91 });
            OrderInfoProvider.SetOrderInfo(new OrderInfo { OrderID = 92 });

            // Each gateway writes only its own order. True should mark it completed with the
            // VPSTxId as transaction id; false should mark it failed with the description Payment
            // Failed.
            new SagePayGateway { OrderId = 91 }.ProcessDirectPaymentReply(true, "VPS-91");
            new SagePayGateway { OrderId = 92 }.ProcessDirectPaymentReply(false, "VPS-92");

            var paid = OrderInfoProvider.GetOrderInfo(91).OrderPaymentResult;
            Assert.True(paid.PaymentIsCompleted && !paid.PaymentIsFailed);
            Assert.Equal("VPS-91", paid.PaymentTransactionID);
            var failed = OrderInfoProvider.GetOrderInfo(92).OrderPaymentResult;
            Assert.True(failed.PaymentIsFailed && !failed.PaymentIsCompleted);
            Assert.Equal("Payment Failed", failed.PaymentDescription);
        }

        [Fact]
        public void RegisteredFormFactoryGivesTheShippedControlForSagePayOnly()
        {
            // The factory is resolved through an assembly-level RegisterImplementation attribute;
            // the base PaymentGatewayFormFactory gives null for every gateway.
            var factory = Service.Resolve<IPaymentGatewayFormFactory>();

            var path = factory.GetPaymentGatewayForm(new SagePayGateway());
            Assert.Equal("~/CMSModules/SagePay/SagePayGatewayForm.ascx", path);
            // The control must also be copied to the output folder at this path, with the leading
            // ~/ removed.
            Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, path.TrimStart('~', '/'))));
            Assert.Null(factory.GetPaymentGatewayForm(new CMSPaymentGatewayProvider()));
        }
    }
}
