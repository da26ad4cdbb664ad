using System.Collections;
using DotNetAgent.Config;
using DotNetAgent.Transactions;
using DotNetAgent.Util;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// How a request URL becomes a transaction name: normalisation, priority of later names, the
    /// rewrite and drop rules, skipped static resources. Uses the agent's default configuration
    /// (no application is named in the test host, so the agent stays stopped).
    /// </summary>
    public class TransactionNamingTests
    {
        [Fact]
        public void UrlIsNormalisedAndOnlyAHigherOrCustomPriorityRenames()
        {
            TransactionName name = new TransactionName(null, TransactionType.Web, "/Shop/Orders.aspx?id=7");
            Assert.Equal("shop/orders.aspx", name.RawTransactionName);
            Assert.Equal("transaction/http/shop/orders.aspx", name.PrefixedTransactionName);

            name.TrySet("/Other", TransactionNamePriority.Framework);
            Assert.Equal("shop/orders.aspx", name.RawTransactionName);
            name.TrySet("/Orders/Index", TransactionNamePriority.MVC);
            Assert.Equal("orders/index", name.RawTransactionName);
            name.TrySet("Checkout", TransactionNamePriority.CustomTransactionName);
            Assert.Equal("checkout", name.RawTransactionName);

            Assert.Equal("transaction/bckgrnd/worker.run", new TransactionName(null, TransactionType.BackGround, "Worker.Run").PrefixedTransactionName);
        }

        [Fact]
        public void RewriteDropAndSkipRulesMatchWithWildcards()
        {
            ReadOnlyStringDictionary rules = new ReadOnlyStringDictionary();
            rules.CopyFrom(new Hashtable { { "api/orders/*", "api/orders/{id}" } }, true);

            Assert.Equal("api/orders/{id}", UrlUtility.UrlRewrite("/api/orders/42", rules));
            Assert.Equal("api/items/42", UrlUtility.UrlRewrite("/api/items/42", rules));
            Assert.True(UrlUtility.IsSequenceDrop("/health/ping", new[] { "health/*" }));
            Assert.False(UrlUtility.IsSequenceDrop("/shop/health", new[] { "health/*" }));
            // Skip patterns sent empty by the server leave no rule, not one that matches the root.
            SequenceDropperConfig skip = new SequenceDropperConfig();
            skip.UpdateConfiguration(new Hashtable { { "transaction.skip.patterns", "" } });
            Assert.False(UrlUtility.IsSequenceDrop("/", skip.SequenceDropList));

            UrlFilter.Initialize("*.css, *.png");
            Assert.True(UrlFilter.SkipUrl("/img/Logo.PNG"));
            Assert.False(UrlFilter.SkipUrl("/shop/orders.aspx"));
            UrlFilter.ReInitialize(".css, .woff");
            Assert.True(UrlFilter.SkipUrl("/fonts/icons.woff"));
            Assert.False(UrlFilter.SkipUrl("/img/Logo.PNG"));
        }
    }
}
