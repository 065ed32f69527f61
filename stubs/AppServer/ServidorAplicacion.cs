// Stand-in for the application server: the net.tcp transport. It speaks the .NET Message Framing
// duplex session that NetTcpBinding uses, and hands each message to System.ServiceModel's binary
// session encoder and to ServicioAppServer.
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
using System.Threading;
using System.Xml;
using KNmPunoeBD.ServiceReference;

namespace AppServer
{
    public sealed class ServidorAplicacion
    {
        const string Ns = "http://kactus";

        readonly TcpListener escucha;
        readonly List<TcpClient> sesiones = new List<TcpClient>();

        public int Port { get; }

        /// <summary>
        /// How long each reply waits after its call has run, so that a test can make a call time out.
        /// </summary>
        public TimeSpan Demora { get; set; }

        ServidorAplicacion(TcpListener escucha)
        {
            this.escucha = escucha;
            Port = ((IPEndPoint)escucha.LocalEndpoint).Port;
        }

        /// <summary>
        /// Listens on 127.0.0.1 at port (0 takes a free one) and serves each connection as one
        /// session, with its own ServicioAppServer, on a thread of its own.
        /// </summary>
        public static ServidorAplicacion Start(int port)
        {
            TcpListener escucha = new TcpListener(IPAddress.Loopback, port);
            escucha.Start();
            ServidorAplicacion servidor = new ServidorAplicacion(escucha);
            new Thread(servidor.Aceptar) { IsBackground = true }.Start();
            return servidor;
        }

        /// <summary>
        /// Closes the listener and resets every open session, as a server that goes down would.
        /// </summary>
        public void Stop()
        {
            escucha.Stop();
            lock (sesiones)
            {
                foreach (TcpClient sesion in sesiones)
                {
                    sesion.LingerState = new LingerOption(true, 0);
                    sesion.Close();
                }
                sesiones.Clear();
            }
        }

        void Aceptar()
        {
            while (true)
            {
                TcpClient cliente;
                try { cliente = escucha.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                lock (sesiones) sesiones.Add(cliente);
                new Thread(() => Atender(cliente)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Reads the framing records of one connection: the preamble, then one sized envelope per
        /// message, answered with one envelope, until the client ends the session.
        /// </summary>
        void Atender(TcpClient cliente)
        {
            MessageEncoder codificador = new BinaryMessageEncodingBindingElement()
                .CreateMessageEncoderFactory().CreateSessionEncoder();
            BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
            ServicioAppServer servicio = new ServicioAppServer();
            try
            {
                using (cliente)
                {
                    NetworkStream flujo = cliente.GetStream();
                    while (true)
                    {
                        switch (flujo.ReadByte())
                        {
                            case 0x00: Leer(flujo, 2); break;                  // version
                            case 0x01: Leer(flujo, 1); break;                  // mode
                            case 0x02: Leer(flujo, LeerLongitud(flujo)); break; // via
                            case 0x03: Leer(flujo, 1); break;                  // known encoding
                            case 0x0C: flujo.WriteByte(0x0B); break;           // preamble end: ack
                            case 0x06:                                         // sized envelope
                                Message peticion = codificador.ReadMessage(
                                    new ArraySegment<byte>(Leer(flujo, LeerLongitud(flujo))), buffers);
                                ArraySegment<byte> respuesta = codificador.WriteMessage(
                                    Despachar(peticion, servicio), int.MaxValue, buffers);
                                Thread.Sleep(Demora);
                                flujo.WriteByte(0x06);
                                EscribirLongitud(flujo, respuesta.Count);
                                flujo.Write(respuesta.Array, respuesta.Offset, respuesta.Count);
                                break;
                            case 0x07: flujo.WriteByte(0x07); return;          // end
                            default: return;
                        }
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                lock (sesiones) sesiones.Remove(cliente);
            }
        }

        static byte[] Leer(Stream flujo, int longitud)
        {
            byte[] datos = new byte[longitud];
            flujo.ReadExactly(datos, 0, longitud);
            return datos;
        }

        /// <summary>
        /// A record length: 7 bits a byte, lowest first, the high bit set on all but the last.
        /// </summary>
        static int LeerLongitud(Stream flujo)
        {
            int longitud = 0;
            for (int desplazamiento = 0; ; desplazamiento += 7)
            {
                int b = flujo.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                longitud |= (b & 0x7F) << desplazamiento;
                if (b < 0x80) return longitud;
            }
        }

        static void EscribirLongitud(Stream flujo, int longitud)
        {
            for (; longitud >= 0x80; longitud >>= 7) flujo.WriteByte((byte)(longitud | 0x80));
            flujo.WriteByte((byte)longitud);
        }

        /// <summary>
        /// Calls the IKNmPunoeWCF method that the last segment of the Action names, with the in
        /// and ref parameters read from the body's wrapper element, and wraps its result and its
        /// out and ref parameters in the reply, or its FaultException in a SOAP fault.
        /// </summary>
        static Message Despachar(Message peticion, ServicioAppServer servicio)
        {
            string accion = peticion.Headers.Action;
            string nombre = accion.Substring(accion.LastIndexOf('/') + 1);
            MethodInfo metodo = typeof(IKNmPunoeWCF).GetMethod(nombre);
            ParameterInfo[] parametros = metodo.GetParameters();
            object[] argumentos = new object[parametros.Length];
            using (XmlDictionaryReader lector = peticion.GetReaderAtBodyContents())
            {
                lector.ReadStartElement(nombre, Ns);
                for (int i = 0; i < parametros.Length; i++)
                    if (!parametros[i].IsOut)
                        argumentos[i] = Serializador(parametros[i].Name, parametros[i].ParameterType).ReadObject(lector);
            }
            Console.WriteLine(nombre + "(" + string.Join(", ", parametros.Where(p => !p.IsOut)
                .Select(p => p.Name + "=" + Texto(argumentos[p.Position]))) + ")");

            Message respuesta;
            try
            {
                object resultado = metodo.Invoke(servicio, argumentos);
                respuesta = Message.CreateMessage(peticion.Version, accion + "Response",
                    new CuerpoRespuesta(metodo, resultado, argumentos));
            }
            catch (TargetInvocationException ex)
            {
                FaultException fallo = ex.InnerException as FaultException ?? new FaultException(ex.InnerException.Message);
                respuesta = Message.CreateMessage(peticion.Version, fallo.Code, fallo.Message, fallo.Action);
            }
            respuesta.Headers.RelatesTo = peticion.Headers.MessageId;
            return respuesta;
        }

        static DataContractSerializer Serializador(string nombre, Type tipo)
        {
            return new DataContractSerializer(tipo.IsByRef ? tipo.GetElementType() : tipo, nombre, Ns,
                new[] { typeof(object[]) });
        }

        static string Texto(object valor)
        {
            if (valor is object[] arreglo) return "[" + string.Join(", ", arreglo.Select(Texto)) + "]";
            if (valor is string cadena) return "\"" + cadena + "\"";
            return valor == null ? "null" : valor.ToString();
        }

        /// <summary>
        /// The body &lt;MethodResponse&gt;: &lt;MethodResult&gt; unless the method is void, then
        /// the out and ref parameters in order.
        /// </summary>
        sealed class CuerpoRespuesta : BodyWriter
        {
            readonly MethodInfo metodo;
            readonly object resultado;
            readonly object[] argumentos;

            public CuerpoRespuesta(MethodInfo metodo, object resultado, object[] argumentos) : base(true)
            {
                this.metodo = metodo;
                this.resultado = resultado;
                this.argumentos = argumentos;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter escritor)
            {
                escritor.WriteStartElement(metodo.Name + "Response", Ns);
                if (metodo.ReturnType != typeof(void))
                    Serializador(metodo.Name + "Result", metodo.ReturnType).WriteObject(escritor, resultado);
                foreach (ParameterInfo parametro in metodo.GetParameters())
                    if (parametro.ParameterType.IsByRef)
                        Serializador(parametro.Name, parametro.ParameterType).WriteObject(escritor, argumentos[parametro.Position]);
                escritor.WriteEndElement();
            }
        }
    }
}
