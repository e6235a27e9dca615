using System;
using System.IO;

namespace Examples
{
    // Traces a few lines of one topic into the default sinks under a base path, then prints the sink.
    static class TracingExample
    {
        class ExampleTopic : TopicTracer
        {
            static readonly int handle = I3Trace.initialize_topic("ExampleTopic", I3Trace.TraceLevel_Status);
            public override int get_handle() { return handle; }
        }

        public static void Run(string[] args)
        {
            // Without an argument, trace files go to a folder under the user's temp path.
            string basePath = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "i3trace-example");
            I3Trace.initialize_default_sinks("example", basePath);
            I3Trace.header_entry("Example", "tracing");
            var tracer = new ExampleTopic();
            // The scope is disposed at the end of the using block, so both lines below are traced
            // inside it.
            using (tracer.scope(I3Trace.TraceLevel_Status, "example {0}", 1))
            {
                // The null element is passed on purpose, to show how the collection formatter
                // handles an empty slot.
                tracer.status("values: {0}", I3Trace.format_collection(new object[] { 1, null, "two" }));
                tracer.note("not traced at the topic's Status level");
            }
            Console.WriteLine(i3trace_dotnet_tracing_interop.get_current_sink_filename());
            Console.Write(File.ReadAllText(i3trace_dotnet_tracing_interop.get_current_sink_filename()));
        }
    }
}
