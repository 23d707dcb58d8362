using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Foundation.Common.Extensions;
using Foundation.Installer.Common;
using Foundation.Installer.Common.Logging;
using Foundation.Installer.Common.OperationQueue;
using Foundation.Installer.Common.Tracking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Foundation001
{
	public class InstallerTests
	{
		sealed class Recorder : ILogger, IOperationQueue, IEventTracker, ICondition
		{
			public readonly List<string> Lines = new List<string>();
			public bool On;
			public void Log(string format, params object[] args) => Lines.Add(string.Format(format, args));
			public void Enqueue(IOperation operation) => Lines.Add("enqueued");
			public void Track(string name, IReadOnlyDictionary<string, object> payload = null) => Lines.Add(name + ":" + payload?.Count);
			public bool IsSatisfied() => On;
		}

		[Fact]
		public void WithNamespaceRenamesElementsButNotAttributes()
		{
			XNamespace ns = "urn:t";
			var root = XElement.Parse("<a xmlns='urn:old' x='1'><b><c/></b></a>").WithNamespace(ns);
			Assert.Equal(new[] { ns + "a", ns + "b", ns + "c" }, root.DescendantsAndSelf().Select(e => e.Name));
			Assert.Equal(XNamespace.None, root.Attribute("x").Name.Namespace);
			var (key, value) = new KeyValuePair<string, int>("k", 1);
			Assert.Equal(("k", 1), (key, value));
		}

		[Fact]
		public void SetSecurityDescriptorRejectsEmptyOrQuotedArgumentsBeforeRunningSc()
		{
			Assert.Throws<ArgumentException>(() => ServiceControllerExtensions.SetSecurityDescriptor("", "D:"));
			Assert.Throws<ArgumentNullException>(() => ServiceControllerExtensions.SetSecurityDescriptor("svc", null));
			Assert.Throws<ArgumentException>(() => ServiceControllerExtensions.SetSecurityDescriptor("svc\" x", "D:"));
		}

		[Fact]
		public void LoggingTrackerLogsEventWithNestedPayloadAndGlobalProperties()
		{
			var globals = new GlobalPropertiesEventBuilder();
			globals.AddGlobalProperty("app", "vpn");
			globals.AddGlobalProperty("x", "global"); // the event's own "x" wins
			var log = new Recorder();
			var tracker = new LoggingEventTracker(globals, log, log);
			tracker.Track("click", new Dictionary<string, object> { ["x"] = "y", ["a"] = new Dictionary<string, object> { ["b"] = 1 } });
			var lines = Assert.Single(log.Lines).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
			Assert.Equal(new[] { "Event click", "event: click" }, new[] { lines[0], lines[2] });
			Assert.Matches("^ts: [0-9]{13}$", lines[3]);
			Assert.Equal(new[] { "payload.a.b: 1", "payload.app: vpn", "payload.x: y" }, lines.Skip(4).Take(3));
			Assert.Throws<ArgumentException>(() => tracker.Track(""));
		}

		[Fact]
		public void StorageFactoryGivesDummyOrDirectoryStorage()
		{
			Assert.IsType<DummyEventsStorage>(EventsStorageFactory.Create(" ", null));
			var log = new Recorder();
			var dir = Path.Combine(Path.GetTempPath(), "events-" + Guid.NewGuid().ToString("N"));
			try
			{
				EventsStorageFactory.Create(dir, log).Push("installed", new Dictionary<string, object> { ["k"] = 1 });
				var json = JObject.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(dir, "*.json"))));
				Assert.Equal(("installed", 1), ((string)json["event"], (int)json["payload"]["k"]));
				// A folder under a plain file can't be made: logged, and a dummy is returned.
				var file = Path.Combine(dir, "file");
				File.WriteAllText(file, "");
				Assert.IsType<DummyEventsStorage>(EventsStorageFactory.Create(Path.Combine(file, "sub"), log));
				Assert.StartsWith("Failed to create events storage", log.Lines.Last());
			}
			finally
			{
				Directory.Delete(dir, true);
			}
			var requestor = new DummySendCrashLogsRequestor();
			requestor.RequestSendLogs();
			Assert.False(requestor.IsSendRequested);
		}

		[Fact]
		public void ComposeAndConditionDecideWhichTrackersRun()
		{
			var a = new Recorder();
			var b = new Recorder();
			var composite = a.Compose(b).Compose(a);
			Assert.IsType<CompositeEventTracker>(composite);
			composite.Track("e", (IDictionary<string, object>)null); // a null payload arrives empty
			Assert.Equal(new[] { "e:0", "e:0" }, a.Lines);
			var conditional = b.WithCondition(b);
			conditional.Track("off");
			b.On = true;
			conditional.Track("on");
			Assert.Equal(new[] { "e:0", "on:" }, b.Lines);
		}

		[Fact]
		public void JsonConverterTurnsObjectsAndPairArraysIntoDictionaries()
		{
			var d = JsonConvert.DeserializeObject<IDictionary<string, object>>(@"{""a"":{""b"":1},
				""pairs"":[{""key"":""k"",""value"":{""z"":true}}], ""dups"":[{""key"":""Id"",""value"":1},{""key"":""id"",""value"":2}],
				""list"":[1,{""key"":""k""}], ""empty"":[]}", new DictionaryFromJsonConverter());
			Assert.Equal(1L, ((IDictionary<string, object>)d["a"])["b"]);
			Assert.Equal(true, ((IDictionary<string, object>)((IDictionary<string, object>)d["pairs"])["k"])["z"]);
			var dups = Assert.IsType<List<KeyValuePair<string, object>>>(d["dups"]); // keys collide ignoring case
			Assert.Equal(new[] { "Id", "id" }, dups.Select(p => p.Key));
			Assert.Equal(1, (int)Assert.IsType<JArray>(d["list"])[0]);
			Assert.Empty(Assert.IsAssignableFrom<IDictionary<string, object>>(d["empty"]));
		}
	}
}
