using System;
using System.IO;
using System.Text;
using PELMEDEX.Ion.Serialization;

namespace Examples
{
    // Writes a few values in Ion binary, reads them back, and writes the same values as Ion text.
    static class IonExample
    {
        public static void Run(string[] args)
        {
            // An argument, if given, replaces the default text in both the binary and the text
            // output.
            string text = args.Length > 0 ? args[0] : "hello";
            var stream = new MemoryStream();
            var writer = new PELMEDEX.Ion.Serialization.BinaryWriter(stream);
            writer.Write(text);
            writer.Write(42);
            writer.Write(TimeSpan.FromMinutes(5));
            writer.Flush();
            Console.WriteLine("binary: " + BitConverter.ToString(stream.ToArray()));

            // The reader gets its own stream over a copy of the bytes, because the writer's stream
            // is left positioned at its end.
            var reader = new PELMEDEX.Ion.Serialization.BinaryReader(new MemoryStream(stream.ToArray()));
            // Values must be read back in the order and types they were written. C# evaluates
            // these arguments left to right, which keeps that order.
            Console.WriteLine("read back: {0} {1} {2}", reader.ReadString(), reader.ReadInt32(), reader.ReadRelativeTime());

            var output = new StringBuilder();
            var textWriter = new PELMEDEX.Ion.Serialization.TextWriter(output);
            textWriter.Write(text);
            textWriter.Write(42);
            textWriter.Write(TimeSpan.FromMinutes(5));
            textWriter.Flush();
            Console.WriteLine("text: " + output);
        }
    }
}
