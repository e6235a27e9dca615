using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    class WarningTopic : TopicTracer
    {
        /// <summary>
        /// At Warning level, error and warning are traced, status and note are not, and always
        /// ignores the level.
        /// </summary>
        static readonly int handle = I3Trace.initialize_topic("WarningTopic", I3Trace.TraceLevel_Warning);
        public override int get_handle() => handle;
    }

    class BoostedTopic : BoostedTopicTracer
    {
        static readonly int handle = I3Trace.initialize_topic("BoostedTopic", I3Trace.TraceLevel_Error);
        public int Boost;
        public override int get_handle() => handle;
        public override int get_boost_level() => Boost;
    }

    public class TracingTests
    {
        // Fresh sinks in a folder of their own; returns the lines traced by the action.
        static string[] Traced(Action action)
        {
            string basePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Each call gets a new base path so lines from other tests never land in this sink.
            I3Trace.initialize_default_sinks("tests", basePath);
            action();
            string sink = i3trace_dotnet_tracing_interop.get_current_sink_filename();
            Assert.StartsWith(i3trace_dotnet_tracing_interop.get_trace_path_for_today(), sink);
            // A missing file means nothing was traced.
            return File.Exists(sink) ? File.ReadAllLines(sink) : new string[0];
        }

        [Fact]
        public void TopicAndGlobalLevelsDecideWhatIsTraced()
        {
            var tracer = new WarningTopic();
            var lines = Traced(() =>
            {
                tracer.error("error {0}", 1);
                tracer.warning("warning {0}", 2);
                tracer.status("status {0}", 3);
                tracer.note("note {0}", 4);
                tracer.always("always {0}", 5);
                // A global minimum of Note lets note through a Warning topic but not verbose, and
                // 0 returns to the topic level alone.
                I3Trace.set_global_minimum_trace_level(I3Trace.TraceLevel_Note);
                tracer.note("global note");
                tracer.verbose("global verbose");
                I3Trace.set_global_minimum_trace_level(0);
            });
            Assert.Equal(new[] { "error 1", "warning 2", "always 5", "global note" },
                lines.Select(l => l.Substring(l.LastIndexOf(':') + 1).Split(new[] { ' ' }, 2)[1]).ToArray());
            // The first line names both the topic and the calling method.
            Assert.Contains("WarningTopic", lines[0]);
            Assert.Contains(nameof(TopicAndGlobalLevelsDecideWhatIsTraced), lines[0]);
        }

        [Fact]
        public void BoostShiftsLevelsAndIsClamped()
        {
            // With boost 30 on an Error topic, status is traced at [10] and note is still left
            // out.
            var tracer = new BoostedTopic { Boost = 30 };
            var lines = Traced(() =>
            {
                tracer.status("status boosted");
                tracer.note("note boosted");
                tracer.Boost = -200;
                // A boost of -200 with the global minimum at 100 still traces the error, shown as
                // [100], so the shifted level is clamped.
                I3Trace.set_global_minimum_trace_level(100);
                tracer.error("error lowered");
                I3Trace.set_global_minimum_trace_level(0);
            });
            Assert.Equal(2, lines.Length);
            Assert.Contains("[10] ", lines[0]);
            Assert.EndsWith("status boosted", lines[0]);
            Assert.Contains("[100] error", lines[1]);
        }

        [Fact]
        public void ScopeAndExceptionAreTraced()
        {
            var tracer = new WarningTopic();
            var boosted = new BoostedTopic();
            var lines = Traced(() =>
            {
                using (tracer.scope(I3Trace.TraceLevel_Error, "work {0}", 7)) { }
                // A scope with no arguments adds no line, so the first exception is the third
                // line.
                using (tracer.scope()) { }
                // The inner exception's message is traced along with the outer one.
                tracer.exception(new InvalidOperationException("broken", new ArgumentException("inner")));
                boosted.exception(new InvalidOperationException("boosted"));
                boosted.exception(new System.Diagnostics.StackFrame(0, true), new InvalidOperationException("framed"));
            });
            Assert.Contains("enter", lines[0]);
            Assert.EndsWith("work 7", lines[0]);
            Assert.Matches(@"exit .*work 7 elapsed=[0-9.]+ms$", lines[1]);
            Assert.Contains("[10] error", lines[2]);
            Assert.Contains("Message=broken", string.Join("\n", lines.Skip(2)));
            Assert.Contains("Message=inner", string.Join("\n", lines.Skip(2)));
            Assert.Contains("Message=boosted", string.Join("\n", lines.Skip(2)));
            Assert.Contains("Message=framed", string.Join("\n", lines.Skip(2)));
        }

        [Fact]
        public void ValuesArePackedAsTheirText()
        {
            var tracer = new WarningTopic();
            var lines = Traced(() =>
            {
                // null is written as [null], and the StringKey is written as its text.
                tracer.error("{0}|{1}|{2}", null, 5, new StringKey("key"));
                tracer.error("{0}", I3Trace.obfuscated(), "secret");
            });
            Assert.EndsWith("[null]|5|key", lines[0]);
            Assert.EndsWith("****", lines[1]);
            // A masked value needs a value after the marker, so two markers in a row throw.
            Assert.Throws<ArgumentException>(() => tracer.error("{0}", I3Trace.obfuscated(), I3Trace.obfuscated()));

            // The default separator is '|', and a null separator gives the same. A null collection
            // gives [null], and an empty one gives "".
            Assert.Equal("1|[null]|a", I3Trace.format_collection(new object[] { 1, null, "a" }));
            Assert.Equal("1, 2", I3Trace.format_collection(new[] { 1, 2 }, ", "));
            Assert.Equal("1|2", I3Trace.format_collection(new[] { 1, 2 }, null));
            Assert.Equal("[null]", I3Trace.format_collection(null));
            Assert.Equal("", I3Trace.format_collection(new int[0]));
        }

        [Fact]
        public void ContextAttributesAndLogCleanup()
        {
            var tracer = new WarningTopic();
            var user = new ContextAttribute_String("user", "the user", null);
            var lines = Traced(() =>
            {
                // {user=bob} is appended only while the value is undisposed.
                using (ContextAttributeValue value = user.create("bob"))
                    tracer.error("inside");
                tracer.error("outside");
            });
            Assert.EndsWith("inside {user=bob}", lines[0]);
            Assert.EndsWith("outside", lines[1]);

            string basePath = i3trace_dotnet_tracing_interop.get_trace_path();
            // Day folders are named yyyy-MM-dd. One day past retention is removed, while yesterday
            // and today are kept.
            string old = Path.Combine(basePath, DateTime.Today.AddDays(-(i3trace_dotnet_tracing_interop.get_log_retention_days() + 1)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            string recent = Path.Combine(basePath, DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(old);
            Directory.CreateDirectory(recent);
            using (var errors = i3trace_dotnet_tracing_interop.cleanup_log_dirs())
                Assert.Equal(0u, errors.size());
            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(recent));
            Assert.True(Directory.Exists(i3trace_dotnet_tracing_interop.get_trace_path_for_today()));
        }
    }
}
