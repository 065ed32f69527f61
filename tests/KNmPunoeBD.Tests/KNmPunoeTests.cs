using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using AppServer;
using KNmPunoeBD;
using Xunit;

// Some tests read the stand-in's console, which is shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KNmPunoeBD.Tests
{
    /// <summary>
    /// Each test starts the stand-in application server on a free port and uses KNmPunoe as the
    /// Delphi client does: Set_Appserver first, then ProgramLogin.
    /// </summary>
    public class KNmPunoeTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the listener pick a free port, which is read back through servidor.Port. The
        /// field is not readonly because the reconnect test replaces it with a restarted server,
        /// which Dispose must then stop.
        /// </summary>
        ServidorAplicacion servidor = ServidorAplicacion.Start(0);

        public void Dispose()
        {
            servidor.Stop();
        }

        KNmPunoe Conectar(string usuario)
        {
            KNmPunoe cliente = new KNmPunoe();
            cliente.Set_Appserver("localhost", servidor.Port.ToString());
            // The login result is ignored. An empty user is refused with code 1, yet the client is
            // still returned, and the reconnect test relies on that for its sinUsuario case.
            cliente.ProgramLogin(new object[] { usuario }, out _, out _);
            return cliente;
        }

        /// <summary>
        /// Makes the client's calls time out while the stand-in holds its replies for a second.
        /// </summary>
        KNmPunoe SinEsperar(KNmPunoe cliente)
        {
            ((IContextChannel)typeof(KNmPunoe).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(cliente)).OperationTimeout = TimeSpan.FromMilliseconds(300);
            // Demora belongs to the whole server, so every session's replies wait a second until a
            // test sets it back to zero. A second outlasts the 300 ms OperationTimeout put on the
            // client's channel just above.
            servidor.Demora = TimeSpan.FromSeconds(1);
            return cliente;
        }

        /// <summary>
        /// What the stand-in prints, one line a call, while llamadas runs.
        /// </summary>
        static string SalidaDelServidor(Action llamadas)
        {
            TextWriter consola = Console.Out;
            StringWriter salida = new StringWriter();
            Console.SetOut(salida);
            try
            {
                llamadas();
            }
            finally
            {
                Console.SetOut(consola);
            }
            return salida.ToString();
        }

        [Fact]
        public void ProgramLogin_DevuelveElUsuarioOElError()
        {
            using KNmPunoe cliente = new KNmPunoe();
            cliente.Set_Appserver("localhost", servidor.Port.ToString());

            Assert.Equal(0, cliente.ProgramLogin(new object[] { "ANA" }, out object datos, out _));
            Assert.Equal(new object[] { "ANA" }, datos);
            Assert.Equal(1, cliente.ProgramLogin(new object[] { "" }, out _, out string error));
            Assert.Equal("Usuario no indicado", error);
        }

        [Fact]
        public void AS_ApplyUpdates_Y_AS_GetRecords_DevuelvenLasFilas()
        {
            using KNmPunoe cliente = Conectar("ANA");
            object ownerData = null;
            object delta = new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } };

            Assert.Same(DBNull.Value, cliente.AS_ApplyUpdates("FILAS", delta, 0, out int errores, ref ownerData));
            Assert.Equal(0, errores);
            object parametros = new object[] { "p" };
            object filas = cliente.AS_GetRecords("FILAS", -1, out int recsOut, 0, null, ref parametros, ref ownerData);
            Assert.Equal(delta, filas);
            Assert.Equal(2, recsOut);
            Assert.Equal("", parametros);

            // A call that times out after the server applied the delta is reported, not replayed.
            using KNmPunoe lento = SinEsperar(Conectar("ANA"));
            Assert.EndsWith("por favor ingrese nuevamente", Assert.Throws<COMException>(
                () => lento.AS_ApplyUpdates("LENTO", new object[] { 1 }, 0, out _, ref ownerData)).Message);
            servidor.Demora = TimeSpan.Zero;
            // With Demora back at zero the same client works again, and a single stored row shows
            // the delta reached the server only once.
            Assert.Equal(new object[] { 1 }, lento.AS_GetRecords("LENTO", -1, out _, 0, null, ref parametros, ref ownerData));
        }

        [Fact]
        public void LasOtrasLlamadasDelProveedor()
        {
            using KNmPunoe cliente = Conectar("ANA");
            object ownerData = "od";
            cliente.AS_ApplyUpdates("PROVEEDOR", new object[] { 1 }, 0, out _, ref ownerData);

            // Provider names come from the static tables that all tests share, comma-joined in
            // name order, so only containment can be checked.
            Assert.Contains("PROVEEDOR", (string)cliente.AS_GetProviderNames());
            // Eco appends the session's user and company. No AsignaEmpresa has run on this
            // session, so the company is empty.
            Assert.Equal(new object[] { "P", new object[] { 7 }, "ANA", "" },
                cliente.AS_DataRequest("P", new object[] { 7 }));
            Assert.Equal(new object[] { "P", "ANA", "" }, cliente.AS_GetParams("P", ref ownerData));
            Assert.Equal(new object[] { "P", "fila", 3, "ANA", "" }, cliente.AS_RowRequest("P", "fila", 3, ref ownerData));
            object parametros = 5;
            Assert.Contains("AS_Execute(ProviderName=\"P\", CommandText=\"UPDATE\", Params=5, OwnerData=\"od\")",
                SalidaDelServidor(() => cliente.AS_Execute("P", "UPDATE", ref parametros, ref ownerData)));
            Assert.Equal(5, parametros);
            Assert.Equal("od", ownerData);
        }

        [Fact]
        public void LasLlamadasDelServidor()
        {
            using KNmPunoe cliente = Conectar("ANA");

            // AsignaEmpresa stores the company in this session's service object, so every later
            // echo ends with ANA and EMP1.
            cliente.AsignaEmpresa(new object[] { "EMP1" });
            Assert.Equal(2, cliente.Generic(new object[] { "a", 1 }, out object salida));
            Assert.Equal(new object[] { "a", 1, "ANA", "EMP1" }, salida);
            Assert.InRange(cliente.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            Assert.Contains("ActualizarSalidas(pStCodProg=\"PROG\")", SalidaDelServidor(() => cliente.ActualizarSalidas("PROG")));
            cliente.BuscarPathProgramaArreglo(new object[] { "x" }, "p", "t", "u", out salida);
            Assert.Equal(new object[] { new object[] { "x" }, "p", "t", "u", "ANA", "EMP1" }, salida);
            // GenerarRMT, like Generic, answers with the array's length, so three elements give 3.
            Assert.Equal(3, cliente.GenerarRMT(new object[] { 1, 2, 3 }));
            Assert.Equal(1, cliente.EjecutarSQL(new object[] { "SELECT 1" }, out salida, out string error));
            Assert.Equal(new object[] { "SELECT 1", "ANA", "EMP1" }, salida);
            Assert.Equal("", error);
            // The timeout surfaces as COMException. Demora stays at one second, which matters
            // little since Dispose stops this server.
            Assert.Throws<COMException>(() => SinEsperar(cliente).EjecutarSQL(new object[] { "UPDATE" }, out _, out _));
        }

        [Fact]
        public void LosArgumentosSeNormalizan()
        {
            using KNmPunoe cliente = Conectar("ANA");
            object ownerData = null;
            cliente.AS_ApplyUpdates("FORMAS", new object[] { 1 }, 0, out _, ref ownerData);
            string salidaServidor = SalidaDelServidor(() =>
            {
                object parametros = DBNull.Value;
                cliente.AS_GetRecords("FORMAS", -1, out _, 0, null, ref parametros, ref ownerData);
                parametros = 5;
                cliente.AS_GetRecords("FORMAS", -1, out _, 0, null, ref parametros, ref ownerData);
            });
            Assert.Contains("CommandText=\"\", Params=[\"\"]", salidaServidor);
            Assert.Contains("Params=[5]", salidaServidor);

            // DBNull Data arrives as [""], so Eco gives P, that array, the user and the empty
            // company. Generic passes its array straight to Eco as the params array, which gives
            // "", ANA, "".
            Assert.Equal(new object[] { "P", new object[] { "" }, "ANA", "" }, cliente.AS_DataRequest("P", DBNull.Value));
            cliente.Generic(DBNull.Value, out object salida);
            Assert.Equal(new object[] { "", "ANA", "" }, salida);
            // A value that is neither an array nor DBNull escapes AS_DataRequest as a bare
            // InvalidCastException. GenerarRMT reports the same kind of failure inside a
            // COMException message.
            Assert.Throws<InvalidCastException>(() => cliente.AS_DataRequest("P", "no es arreglo"));
            Assert.Contains("InvalidCastException", Assert.Throws<COMException>(() => cliente.GenerarRMT("x")).Message);
        }

        [Fact]
        public void UnFalloDelServidorLlegaComoCOMException()
        {
            using KNmPunoe cliente = Conectar("ANA");
            object parametros = DBNull.Value, ownerData = null;

            COMException error = Assert.Throws<COMException>(
                () => cliente.AS_GetRecords("NO_EXISTE", -1, out _, 0, "", ref parametros, ref ownerData));
            Assert.Equal("No existe el proveedor NO_EXISTE", error.Message);
        }

        [Fact]
        public void UnaSesionCaidaSeReconectaOSeInforma()
        {
            using KNmPunoe registros = Conectar("ANA"), sql = Conectar("LUIS"), generico = Conectar("ANA"),
                ejecutar = Conectar("ANA"), login = Conectar("ANA"), sinUsuario = Conectar("");
            object ownerData = null;
            registros.AS_ApplyUpdates("CAIDA", new object[] { 1 }, 0, out _, ref ownerData);
            int puerto = servidor.Port;
            // Stop resets every session with a zero linger. Start on the same port works because
            // the listener was closed, and the static tables keep CAIDA's row across the restart.
            servidor.Stop();
            servidor = ServidorAplicacion.Start(puerto);

            object parametros = DBNull.Value;
            // The client reconnects after the reset, and the call succeeds on a fresh session.
            Assert.Equal(new object[] { 1 }, registros.AS_GetRecords("CAIDA", -1, out int recsOut, 0, "", ref parametros, ref ownerData));
            Assert.Equal(1, sql.EjecutarSQL(new object[] { "SELECT 1" }, out object salida, out _));
            // LUIS in the echo can only come from a ProgramLogin on the new session, whose user
            // starts empty, so the client logged in again with its stored user. The company is
            // empty because the new session never got one.
            Assert.Equal(new object[] { "SELECT 1", "LUIS", "" }, salida);
            // Generic is not retried; the dropped session is reported with the inactivity message.
            Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente",
                Assert.Throws<COMException>(() => generico.Generic(new object[] { 1 }, out _)).Message);
            Assert.Throws<COMException>(() => ejecutar.AS_Execute("P", "", ref parametros, ref ownerData));
            // ProgramLogin after the drop still returns 0, but with 0 as its data and a non-empty
            // error in place of the user.
            Assert.Equal(0, login.ProgramLogin(new object[] { "ANA" }, out object datos, out string error));
            Assert.Equal(0, datos);
            Assert.NotEmpty(error);
            // A client whose first login was refused cannot log in again, and the refusal text
            // becomes the COMException message.
            Assert.Equal("Usuario no indicado", Assert.Throws<COMException>(
                () => sinUsuario.AS_GetRecords("CAIDA", -1, out _, 0, "", ref parametros, ref ownerData)).Message);
        }

        [Fact]
        public void DisposeCierraElCanalOAbortaElCaido()
        {
            KNmPunoe vivo = Conectar("ANA"), caido = Conectar("ANA");
            vivo.Dispose();
            // After Dispose, the client reports an ObjectDisposedException inside a COMException
            // rather than throwing it.
            Assert.Contains("ObjectDisposedException", Assert.Throws<COMException>(() => vivo.GenerarRMT(new object[0])).Message);

            servidor.Stop();
            Assert.Throws<COMException>(() => caido.AsignaEmpresa(new object[] { "EMP1" }));
            // Dispose on a client whose session was reset must complete without throwing, or this
            // test fails.
            caido.Dispose();
        }
    }
}
