// A plain stand-in for the Kactus application server: it speaks the net.tcp framing and binary
// session encoding of the library's NetTcpBinding(SecurityMode.None) channel, and hands each
// request, by its action, to one KNmCdtorService per connection (the session).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading.Tasks;
using System.Xml;
using KNmCdtorBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KNmCdtorServer
{
    public class Server
    {
        static readonly ContractDescription Contract = ContractDescription.GetContract(typeof(IKNmCdtorWCF));

        readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");
        readonly TextWriter log;
        readonly List<TcpClient> clients = new List<TcpClient>();
        TcpListener listener;

        public int Port { get; private set; }

        public Server(int port, TextWriter log)
        {
            Port = port;
            this.log = log;
            db.Open();
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var accepting = listener;
            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        var client = await accepting.AcceptTcpClientAsync();
                        lock (clients) clients.Add(client);
                        _ = Task.Run(() => Serve(client));
                    }
                }
                catch (Exception) { } // the listener was stopped
            });
        }

        // Stops listening and drops every open session with a reset, as a server that goes down does.
        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                clients.ForEach(c => { c.Client.LingerState = new LingerOption(true, 0); c.Close(); });
                clients.Clear();
            }
        }

        void Serve(TcpClient client)
        {
            var service = new KNmCdtorService(db);
            var encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
            var buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    // The preamble: version, mode, via, encoding records up to its end (0x0C).
                    for (int record; (record = ReadByte(stream)) != 0x0C;)
                    {
                        if (record == 0x00) ReadBytes(stream, 2);
                        else if (record == 0x02) ReadBytes(stream, ReadSize(stream));
                        else ReadBytes(stream, 1);
                    }
                    stream.WriteByte(0x0B);
                    // Sized envelopes (0x06) until the end record (0x07).
                    while (ReadByte(stream) == 0x06)
                    {
                        var request = encoder.ReadMessage(new ArraySegment<byte>(ReadBytes(stream, ReadSize(stream))), buffers);
                        var reply = encoder.WriteMessage(Dispatch(service, request), int.MaxValue, buffers);
                        var frame = new MemoryStream();
                        frame.WriteByte(0x06);
                        for (uint size = (uint)reply.Count; ; size >>= 7)
                        {
                            frame.WriteByte((byte)(size < 0x80 ? size : size & 0x7F | 0x80));
                            if (size < 0x80) break;
                        }
                        frame.Write(reply.Array, reply.Offset, reply.Count);
                        stream.Write(frame.ToArray());
                    }
                    stream.WriteByte(0x07);
                }
            }
            catch (Exception) { } // a dropped client ends only its own session
            lock (clients) clients.Remove(client);
        }

        Message Dispatch(KNmCdtorService service, Message request)
        {
            var operation = Contract.Operations.First(o => o.Messages[0].Action == request.Headers.Action);
            var parts = operation.Messages[0].Body.Parts;
            var values = new Dictionary<string, object>();
            var body = request.GetReaderAtBodyContents();
            body.ReadStartElement();
            foreach (var part in parts)
            {
                if (body.IsStartElement(part.Name, part.Namespace))
                    values[part.Name] = Serializer(part, operation).ReadObject(body);
            }
            lock (log) log.WriteLine(operation.Name + "(" + string.Join(", ", parts.Select(p => Show(values.GetValueOrDefault(p.Name)))) + ")");

            var parameters = operation.SyncMethod.GetParameters();
            var args = parameters.Select(p => values.GetValueOrDefault(p.Name)).ToArray();
            Message reply;
            try
            {
                var result = operation.SyncMethod.Invoke(service, args);
                var replyBody = operation.Messages[1].Body;
                reply = Message.CreateMessage(request.Version, operation.Messages[1].Action, new Body(writer =>
                {
                    writer.WriteStartElement(replyBody.WrapperName, replyBody.WrapperNamespace);
                    if (replyBody.ReturnValue != null && replyBody.ReturnValue.Type != typeof(void))
                        Serializer(replyBody.ReturnValue, operation).WriteObject(writer, result);
                    foreach (var part in replyBody.Parts)
                        Serializer(part, operation).WriteObject(writer, args[Array.FindIndex(parameters, p => p.Name == part.Name)]);
                    writer.WriteEndElement();
                }));
            }
            catch (TargetInvocationException e)
            {
                reply = Message.CreateMessage(request.Version, new FaultCode("Sender"), e.InnerException.Message,
                    "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        static DataContractSerializer Serializer(MessagePartDescription part, OperationDescription operation) =>
            new DataContractSerializer(part.Type, part.Name, part.Namespace, operation.KnownTypes);

        static string Show(object value) =>
            value is object[] values ? "[" + string.Join(", ", values.Select(Show)) + "]" : value?.ToString() ?? "null";

        static int ReadByte(Stream stream)
        {
            int value = stream.ReadByte();
            if (value < 0) throw new EndOfStreamException();
            return value;
        }

        static byte[] ReadBytes(Stream stream, int count)
        {
            var bytes = new byte[count];
            stream.ReadExactly(bytes);
            return bytes;
        }

        static int ReadSize(Stream stream)
        {
            int size = 0;
            for (int shift = 0, b = 0x80; (b & 0x80) != 0; shift += 7)
            {
                b = ReadByte(stream);
                size |= (b & 0x7F) << shift;
            }
            return size;
        }

        class Body : BodyWriter
        {
            readonly Action<XmlDictionaryWriter> write;

            public Body(Action<XmlDictionaryWriter> write) : base(true)
            {
                this.write = write;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer) => write(writer);
        }
    }
}
