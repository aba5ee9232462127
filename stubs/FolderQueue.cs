// Stand-in for the cluster's message-queue service, which carries messages to the message server
// and the e-mail gateway: a queue is a folder, and each message one JSON file in it (its label
// and its body, fields included), named so that sorting the names keeps the order of sending.
using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace PELDEBEX.ServerCluster.Stubs
{
    public class FolderQueue
    {
        private static readonly JsonSerializerOptions m_options = new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new JsonStringEnumConverter() }
        };
        private static long m_sequence;
        private readonly string m_path;

        public FolderQueue(string path)
        {
            m_path = path;
        }

        public void Send(string label, object body)
        {
            Directory.CreateDirectory(m_path);
            string name = string.Format("{0:D19}-{1:D9}.json", DateTime.UtcNow.Ticks, Interlocked.Increment(ref m_sequence));
            File.WriteAllText(Path.Combine(m_path, name), JsonSerializer.Serialize(new { Label = label, Body = body }, m_options));
        }
    }
}
