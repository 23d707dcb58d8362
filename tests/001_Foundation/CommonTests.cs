using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Extensions;
using Foundation.Common.Reflection;
using Xunit;

namespace Tests.Foundation001
{
	public class CommonTests
	{
		sealed class Counter : IDisposable
		{
			public int Count;
			public bool Fail;
			public void Dispose() { Count++; if (Fail) throw new InvalidOperationException(); }
		}

		[Fact]
		public void DisposableCreateDisposesZeroOneOrManyItems()
		{
			Assert.Same(Disposable.Empty, Disposable.Create(new IDisposable[0]));
			var one = new Counter();
			Disposable.Create(one).Dispose();
			var a = new Counter();
			var b = new Counter();
			Disposable.Create(a, null, b).Dispose();
			Assert.Equal((1, 1, 1), (one.Count, a.Count, b.Count));
			Disposable.Create((IDisposable)null).Dispose(); // a single null item does nothing
		}

		[Fact]
		public void OneFailingItemDoesNotStopTheOthers()
		{
			var a = new Counter();
			var b = new Counter();
			var ex = Assert.Throws<AggregateException>(() => Disposable.Create(a, new Counter { Fail = true }, b).Dispose());
			Assert.IsType<InvalidOperationException>(Assert.Single(ex.InnerExceptions));
			Assert.Equal((1, 1), (a.Count, b.Count));
		}

		[Fact]
		public void SafeEmitReachesEverySubscriberWhenOneThrows()
		{
			var received = new List<int>();
			EventHandler<ValueEventArgs<int>> handler = (s, e) => throw new InvalidOperationException();
			handler += (s, e) => received.Add(e.Value);
			ValueEventHandler<int> valueHandler = (s, e) => throw new InvalidOperationException();
			valueHandler += (s, e) => received.Add(e.Value);
			handler.SafeEmit(this, 1);
			valueHandler.SafeEmit(this, 2);
			Assert.Equal(new[] { 1, 2 }, received);
		}

		[Fact]
		public void ReadsProductNameAndVersionOfAnAssembly()
		{
			// The SDK gives the test assembly Product "Tests" and version 1.0.0.0.
			var asm = typeof(CommonTests).Assembly;
			Assert.Equal("Tests", asm.GetProductName());
			Assert.Equal(new Version(1, 0, 0, 0), asm.GetProductVersion());
			Assert.Equal(0, asm.GetProductRelease());
			// Loaded from bytes there is no file, so the readers fall back.
			var fromBytes = Assembly.Load(File.ReadAllBytes(typeof(Microsoft.MinIoC.Container).Assembly.Location));
			Assert.Equal("", fromBytes.GetProductName());
			Assert.Equal(AssemblyExtensions.UndefinedVersion, fromBytes.GetProductVersion());
		}

		[Fact]
		public void AppVersionPacksMajorMinorBuildWithUndefinedPartsAsZero()
		{
			Assert.Equal(20513, new Version(2, 5, 13, 7).ToAppVersionInt32());
			Assert.Equal(10200, new Version(1, 2).ToAppVersionInt32());
			Assert.Equal(20000, new Version(1, 100, 0).ToAppVersionInt32());
		}

		[Flags]
		enum Bits : byte { None = 0, A = 1, B = 2, C = 4 }

		[Fact]
		public void HasFlagsIsTrueForAnySharedBitAndFormatListsItems()
		{
			Assert.True((Bits.A | Bits.B).HasFlags(Bits.B | Bits.C));
			Assert.False(Bits.A.HasFlags(Bits.B | Bits.C));
			Assert.False(Bits.A.HasFlags(Bits.None));
			Assert.Equal("[a, b]", new[] { "a", "b" }.Format());
			Assert.Equal("null", ((int[])null).Format());
			Assert.Equal("['a', 'b']", new[] { "a", "b" }.Format('\''));
		}

		class SelfCloneable : ICloneable<SelfCloneable> { }
		class OtherCloneable : ICloneable<SelfCloneable> { }

		[Fact]
		public void TypeTraitsNamesDecaysAndTellsCloneable()
		{
			Assert.Equal("System.Collections.Generic.Dictionary<string, int[]>", TypeTraits.GetPrettyTypeName<Dictionary<string, int[]>>());
			var when = new DateTime(2020, 1, 1);
			var offset = new DateTimeOffset(when, TimeSpan.Zero);
			var cases = new (object Wrapped, object Plain)[] {
				((Bool)true, true), (new Integer(5), 5), (new LongInteger(6), 6L), (new DoublePrecision(1.5), 1.5),
				((TimePoint)when, when), ((TimeOffset)offset, offset), ((TimeDuration)TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1)),
			};
			foreach (var (wrapped, plain) in cases)
			{
				Assert.IsType(plain.GetType(), TypeTraits.Decay(wrapped));
				Assert.Equal(plain, TypeTraits.Decay(wrapped));
			}
			Assert.Equal("s", TypeTraits.Decay("s"));
			Assert.True(TypeTraits.IsCloneable(typeof(SelfCloneable)));
			Assert.False(TypeTraits.IsCloneable<OtherCloneable>());
		}

		[Fact]
		public void CheckValueAcceptsOnlyWellKnownValuesAndArraysOfThem()
		{
			Assert.True(TypeTraits.CheckValue(new Uri("http://x/")));
			Assert.True(TypeTraits.CheckValue(new object[] { 1, null, new Integer(1), new[] { Guid.Empty }, new DynamicBag() }));
			Assert.False(TypeTraits.CheckValue(DBNull.Value));
			Assert.False(TypeTraits.CheckValue(new object()));
			Assert.False(TypeTraits.CheckValue(new object[] { 1, new object() }));
		}
	}
}
