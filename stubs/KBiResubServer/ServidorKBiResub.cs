// Stand-in for the application server: a small net.tcp listener (framing of [MC-NMF], duplex
// session, SecurityMode.None, binary session encoding) that dispatches each request by its Action
// to the session's ServicioKBiResub. No WCF service host is served for .NET 10 here.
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
using System.Threading.Tasks;
using System.Xml;
using KBiResubBD.ServiceReference;

namespace KBiResubServer
{
    public class ServidorKBiResub : IDisposable
    {
        private const string Ns = "http://kactus";
        private static readonly Type[] TiposConocidos = { typeof(object[]) };
        private static readonly Dictionary<string, MethodInfo> Operaciones = typeof(IKBiResubWCF).GetMethods()
            .ToDictionary(m => m.GetCustomAttribute<OperationContractAttribute>().Action);

        private readonly TcpListener listener;
        private readonly List<TcpClient> clientes = new List<TcpClient>();
        private readonly MessageEncoderFactory fabrica = new BinaryMessageEncodingBindingElement
        { ReaderQuotas = XmlDictionaryReaderQuotas.Max }.CreateMessageEncoderFactory();
        private readonly BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);

        public int Puerto { get; }
        public List<ServicioKBiResub> Sesiones { get; } = new List<ServicioKBiResub>();

        /// <summary>
        /// Starts listening on loopback; port 0 takes a free port, given then by Puerto.
        /// </summary>
        public ServidorKBiResub(int puerto)
        {
            listener = new TcpListener(IPAddress.Loopback, puerto);
            listener.Start();
            Puerto = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(Aceptar);
        }

        private async Task Aceptar()
        {
            try
            {
                while (true)
                {
                    var cliente = await listener.AcceptTcpClientAsync();
                    lock (clientes) clientes.Add(cliente);
                    _ = Task.Run(() => Atender(cliente));
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // The listener was stopped.
            }
        }

        private void Atender(TcpClient cliente)
        {
            using (cliente)
            {
                try
                {
                    var s = cliente.GetStream();
                    MessageEncoder encoder = null;
                    ServicioKBiResub servicio = null;
                    int tipo;
                    while ((tipo = s.ReadByte()) >= 0)
                    {
                        switch (tipo)
                        {
                            // Version, mode, via and encoding records of the preamble.
                            case 0x00: s.ReadExactly(new byte[2]); break;
                            case 0x01: case 0x03: s.ReadByte(); break;
                            // The via is read and dropped, so this server answers any service path
                            // on its port. A WCF net.tcp listener instead replies to a via it does
                            // not host with an EndpointNotFound fault record.
                            case 0x02: s.ReadExactly(new byte[LeerTamano(s)]); break;
                            // Preamble end: a new session, with its own encoder and service object.
                            case 0x0C:
                                encoder = fabrica.CreateSessionEncoder();
                                servicio = new ServicioKBiResub();
                                lock (Sesiones) Sesiones.Add(servicio);
                                s.WriteByte(0x0B);
                                break;
                            case 0x06:
                                var datos = new byte[LeerTamano(s)];
                                s.ReadExactly(datos);
                                var pedido = encoder.ReadMessage(new ArraySegment<byte>(datos), buffers, encoder.ContentType);
                                var respuesta = encoder.WriteMessage(Responder(pedido, servicio), int.MaxValue, buffers, 0);
                                s.WriteByte(0x06);
                                EscribirTamano(s, respuesta.Count);
                                s.Write(respuesta.Array, respuesta.Offset, respuesta.Count);
                                break;
                            // End of the session: the client may send a new preamble on this socket.
                            case 0x07: s.WriteByte(0x07); break;
                            default: return;
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    // The client or Dispose dropped the connection.
                }
            }
        }

        private static Message Responder(Message pedido, ServicioKBiResub servicio)
        {
            // If the Action is not in the contract, this lookup throws KeyNotFoundException.
            // Atender's filter does not catch it, so the connection just closes. A WCF service
            // replies with an ActionNotSupported fault instead.
            var metodo = Operaciones[pedido.Headers.Action];
            var contrato = metodo.GetCustomAttribute<OperationContractAttribute>();
            var parametros = metodo.GetParameters();
            var args = new object[parametros.Length];
            var cuerpo = pedido.GetReaderAtBodyContents();
            cuerpo.ReadStartElement(metodo.Name, Ns);
            foreach (var p in parametros.Where(p => !p.IsOut))
                args[p.Position] = Serializador(p.ParameterType, p.Name).ReadObject(cuerpo, true);
            servicio.UltimosArgumentos = (object[])args.Clone();
            Message respuesta;
            try
            {
                var resultado = metodo.Invoke(servicio, args);
                if (servicio.PerderRespuesta)
                {
                    servicio.PerderRespuesta = false;
                    throw new IOException("Respuesta perdida");
                }
                var salidas = parametros.Where(p => p.ParameterType.IsByRef).ToList();
                respuesta = Message.CreateMessage(pedido.Version, contrato.ReplyAction, new Cuerpo(w =>
                {
                    w.WriteStartElement(metodo.Name + "Response", Ns);
                    if (metodo.ReturnType != typeof(void))
                        Serializador(metodo.ReturnType, metodo.Name + "Result").WriteObject(w, resultado);
                    foreach (var p in salidas)
                        Serializador(p.ParameterType, p.Name).WriteObject(w, args[p.Position]);
                    w.WriteEndElement();
                }));
                var valores = (metodo.ReturnType != typeof(void) ? new[] { resultado } : new object[0])
                    .Concat(salidas.Select(p => args[p.Position]));
                Console.WriteLine(servicio.Usuario + " " + metodo.Name + ": " + string.Join(", ", valores.Select(Texto)));
            }
            catch (TargetInvocationException e)
            {
                // A FaultException goes back with its code and text; any other exception as an
                // internal service fault, which faults the client's channel.
                var fault = e.InnerException as FaultException;
                var codigo = fault?.Code ?? new FaultCode("Receiver", new FaultCode("InternalServiceFault",
                    "http://schemas.microsoft.com/net/2005/12/windowscommunicationfoundation/dispatcher"));
                // The text of any exception goes into the fault here. A WCF service not set to
                // include exception detail sends its own generic text for exceptions other than
                // FaultException.
                respuesta = Message.CreateMessage(pedido.Version, codigo, e.InnerException.Message,
                    "http://www.w3.org/2005/08/addressing/soap/fault");
                Console.WriteLine(servicio.Usuario + " " + metodo.Name + ": " + e.InnerException.Message);
            }
            respuesta.Headers.RelatesTo = pedido.Headers.MessageId;
            return respuesta;
        }

        private static DataContractSerializer Serializador(Type tipo, string nombre)
        {
            return new DataContractSerializer(tipo.IsByRef ? tipo.GetElementType() : tipo, nombre, Ns, TiposConocidos);
        }

        private static string Texto(object valor)
        {
            return valor is object[] a ? "{" + string.Join(", ", a.Select(Texto)) + "}" : Convert.ToString(valor);
        }

        private static int LeerTamano(Stream s)
        {
            int tamano = 0;
            for (int desplazamiento = 0; ; desplazamiento += 7)
            {
                int b = s.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException();
                tamano |= (b & 0x7F) << desplazamiento;
                if (b < 0x80)
                    return tamano;
            }
        }

        private static void EscribirTamano(Stream s, int tamano)
        {
            for (; tamano >= 0x80; tamano >>= 7)
                s.WriteByte((byte)(tamano | 0x80));
            s.WriteByte((byte)tamano);
        }

        /// <summary>
        /// Stops listening and drops the open connections.
        /// </summary>
        public void Dispose()
        {
            listener.Stop();
            lock (clientes)
                clientes.ForEach(c => c.Close());
        }

        private class Cuerpo : BodyWriter
        {
            private readonly Action<XmlDictionaryWriter> escribir;

            public Cuerpo(Action<XmlDictionaryWriter> escribir) : base(true)
            {
                this.escribir = escribir;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                escribir(writer);
            }
        }
    }
}
