using System;
using System.Collections.Generic;
using Foundation.Common.Data;
using Xunit;

namespace Tests.Foundation001
{
	public class ValueProviderTests
	{
		[Fact]
		public void CatalogGivesTheRegisteredProviderAndRefusesOthers()
		{
			var catalog = new ValueProviderCatalog();
			var reads = 0;
			catalog.Register("Count", ValueProvider.Create(() => ++reads));
			catalog.Register("Host", ValueProvider.Create("a"));
			catalog.Register("Host", ValueProvider.Create("b"));

			Assert.Equal(1, catalog.Get<int>("Count").Value);
			Assert.Equal(2, catalog.Get<int>("Count").Value);
			Assert.Equal("b", catalog.Get<string>("Host").Value);
			Assert.Equal("b", catalog.Get<object>("Host").Value);
			Assert.Throws<KeyNotFoundException>(() => catalog.Get<string>("Port"));
			Assert.Throws<InvalidCastException>(() => catalog.Get<int>("Host"));
			Assert.False(catalog.Get<string>("Host").TryObserveValueChanged((s, e) => { }, out var unsubscriber));
			Assert.Null(unsubscriber);
		}
	}
}
