/*
 * Exercises the per-applet key container cache on a card built with no smart card DLL. It covers
 * filling the lists, counting by applet ID or details, lookups, removal and clearing, then checks
 * that card operations refuse without a DLL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRaAPI;
using SelleMex;
using Xunit;

namespace Tests
{
    public class AppletCacheTests
    {
        [Fact]
        public void KeyContainerCacheAddsCountsRemovesAndClears()
        {
            var first = new AppletDetails(new AppletType(1), "First");
            var second = new AppletDetails(new AppletType(2), "Second");
            var attribs = new SCardAttribs { CardReaderName = "Cache" };
            var card = new CallerSmartCard(new IntPtr(1), new SmartCardReader(null, attribs), attribs,
                new List<AppletDetails> { first, second }, null);

            // GetAppletKeyContainers returns the cached list itself, so adding to it fills the
            // cache.
            card.GetAppletKeyContainers(1).AddRange(new[] { new KeyContainer("a"), new KeyContainer("b") });
            card.GetAppletKeyContainers(2).Add(new KeyContainer("c"));
            // The total is 2 + 1 = 3 across both applets.
            Assert.Equal((2, 1, 3), (card.GetAppletKeyContainerCount(1), card.GetAppletKeyContainerCount(second), card.TotalNumberOfContainers));
            Assert.Same(second, card.GetAppletDetails(2));
            Assert.Null(card.GetAppletDetails(4));
            // An applet that is already present gives 2.
            Assert.Equal(2, card.AddAppletDetails(first));

            Assert.Equal(0, card.RemoveKeyContainerReference(1, "a"));
            Assert.Equal(new[] { "b" }, card.GetAppletKeyContainers(1).Select(c => c.ContainerName));
            // An applet not on the card gives 2 as well.
            Assert.Equal(2, card.RemoveKeyContainerReference(new AppletDetails(new AppletType(4), "Other"), "b"));
            Assert.Equal(0, card.ClearAppletKeyContainers(second));
            Assert.Equal(1, card.TotalNumberOfContainers);
            Assert.Equal(0, card.ClearAllKeyContainers());
            Assert.Equal(0, card.TotalNumberOfContainers);
            // Without a DLL every card operation refuses with -10.
            Assert.Equal(0, card.InitCard());
            Assert.False(card.hasSmartCardDLL);
            int tries = 0;
            Assert.Equal(-10, card.GetPINRetryCount(ref tries));
        }
    }
}
