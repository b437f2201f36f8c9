/*
 * Tests the KBiResub client against an in-process ServidorKBiResub listening on a free loopback
 * port. xUnit builds one class instance per test, so each test gets its own server, which Dispose
 * stops afterwards. Conectar only points a client at a server. Ingresar also logs in as ana and
 * asserts that the login returned 0. Sesion reads the newest server-side session object, so tests
 * can check the state a client call left on the server. Server errors are expected on the client
 * as COMException, with the fault text or the exception's type name as the message.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KBiResubBD;
using KBiResubServer;
using Xunit;

namespace KBiResubBD.Tests
{
    public class KBiResubTests : IDisposable
    {
        private readonly ServidorKBiResub servidor = new ServidorKBiResub(0);

        public void Dispose()
        {
            servidor.Dispose();
        }

        private KBiResub Conectar(ServidorKBiResub destino = null)
        {
            var k = new KBiResub();
            k.Set_Appserver("localhost:" + (destino ?? servidor).Puerto, "KBiResubWCF");
            return k;
        }

        private KBiResub Ingresar()
        {
            var k = Conectar();
            Assert.Equal(0, k.ProgramLogin(new object[] { "ana", "clave" }, out _, out _));
            return k;
        }

        /// <summary>
        /// Last throws on an empty list, so this is usable only after a client has opened a session
        /// on this server.
        /// </summary>
        private ServicioKBiResub Sesion => servidor.Sesiones.Last();

        [Fact]
        public void LlamadaAntesDeSet_AppserverEsCOMException()
        {
            // With no Set_Appserver there is no channel to call, yet the failure must still come
            // out as COMException.
            Assert.Throws<COMException>(() => new KBiResub().BuscarFechaServidor());
        }

        [Fact]
        public void ProgramLogin_AceptaYRechaza()
        {
            Assert.Equal(0, Conectar().ProgramLogin(new object[] { "ana", "clave" }, out var datos, out _));
            Assert.Equal(new object[] { "ana" }, datos);
            Assert.Equal(1, Conectar().ProgramLogin(new object[] { "", "clave" }, out _, out var error));
            Assert.Equal("Debe ingresar el usuario", error);
            // A login that times out is not a success: a server that never answers.
            var mudo = new TcpListener(IPAddress.Loopback, 0);
            mudo.Start();
            var k = new KBiResub();
            k.Set_Appserver("localhost:" + ((IPEndPoint)mudo.LocalEndpoint).Port, "KBiResubWCF");
            // Sets OperationTimeout through the private field com by reflection, so the login
            // gives up after one second.
            var canal = (IContextChannel)typeof(KBiResub).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(k);
            canal.OperationTimeout = TimeSpan.FromSeconds(1);
            // The timeout must come back as a nonzero result with an error text, not as a thrown
            // exception.
            Assert.NotEqual(0, k.ProgramLogin(new object[] { "ana", "clave" }, out _, out error));
            Assert.NotEmpty(error);
            mudo.Stop();
        }

        [Fact]
        public void Generic()
        {
            Assert.Equal(2, Ingresar().Generic(new object[] { "a", 5 }, out var salida));
            Assert.Equal(new object[] { "a", 5 }, salida);
        }

        [Fact]
        public void BuscarFechaServidor()
        {
            // The server stamps DateTime.Now on the same machine, so the value must fall within
            // the last minute.
            Assert.InRange(Ingresar().BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void ActualizarSalidasYAsignaEmpresa()
        {
            var k = Ingresar();
            k.ActualizarSalidas("NM100");
            k.AsignaEmpresa(new object[] { "E01" });
            // These calls return nothing, so the test checks the session object on the server to
            // see that they arrived.
            Assert.Equal(new[] { "NM100" }, Sesion.Salidas);
            Assert.Equal("E01", Sesion.Empresa);
        }

        [Fact]
        public void BuscarPathProgramaArreglo()
        {
            Ingresar().BuscarPathProgramaArreglo(new object[] { "NM100", "NM200" }, "", "", "ana", out var salida);
            Assert.Equal(new object[] { "programas/NM100.exe", "programas/NM200.exe" }, salida);
        }

        [Fact]
        public void GenerarRMT()
        {
            Assert.Equal(3, Ingresar().GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void EjecutarSQL()
        {
            var entrada = new object[] { "UPDATE T SET A = @A", 7 };
            Assert.Equal(0, Ingresar().EjecutarSQL(entrada, out var salida, out var error));
            // The server echoes the input, so the SQL text and the int must round-trip unchanged.
            Assert.Equal(entrada, salida);
            Assert.Equal("", error);
        }

        [Fact]
        public void Proveedores_RegistrosYFilas()
        {
            var k = Ingresar();
            object owner = null, parametros = new object[] { 1 };
            var delta = new object[] { "fila", new byte[] { 1, 2 } };
            // A null result comes back as DBNull.Value.
            Assert.Equal(DBNull.Value, k.AS_ApplyUpdates("P", delta, 0, out var errores, ref owner));
            // A count of -1 returns every stored delta, including the byte array inside it.
            Assert.Equal(new object[] { delta }, k.AS_GetRecords("P", -1, out var cuantos, 0, "", ref parametros, ref owner));
            Assert.Equal(1, cuantos);
            Assert.Equal("P", k.AS_GetProviderNames());
            Assert.Equal("fila", k.AS_RowRequest("P", "fila", 0, ref owner));
            // A delta whose reply is lost is reported, and not applied again on a new session.
            var primera = Sesion;
            primera.PerderRespuesta = true;
            Assert.Throws<COMException>(() => k.AS_ApplyUpdates("P", delta, 0, out _, ref owner));
            // The count is 2: the first update plus the one whose reply was lost, since the server
            // applies a call before dropping its reply.
            Assert.Equal(2, primera.Registros["P"].Count);
            // The new session holds no records, so the client did not send the delta again after
            // reconnecting.
            Assert.Empty(Sesion.Registros);
        }

        [Fact]
        public void AS_ExecuteYAS_GetParams()
        {
            var k = Ingresar();
            object owner = null, parametros = new object[] { "x", 2 };
            k.AS_Execute("P", "DELETE FROM T", ref parametros, ref owner);
            // AS_GetParams returns what AS_Execute stored for the same provider name.
            Assert.Equal(new object[] { "x", 2 }, k.AS_GetParams("P", ref owner));
        }

        [Fact]
        public void AS_DataRequest_RespuestaMayorDe64KB()
        {
            // 70000 bytes is over the 64 KB default receive size, so this passes only with the
            // raised size and reader quotas.
            var datos = new object[] { new byte[70000] };
            Assert.Equal(datos, Ingresar().AS_DataRequest("P", datos));
        }

        [Fact]
        public void Dispose_CierraElCanal()
        {
            var k = Ingresar();
            k.Dispose();
            // After Dispose, a call fails with a COMException whose message starts with the
            // exception's type name.
            Assert.StartsWith("System.ObjectDisposedException", Assert.Throws<COMException>(() => k.GenerarRMT(new object[0])).Message);
        }

        [Fact]
        public void DBNullYNullSeEnvianComoVacios()
        {
            var k = Ingresar();
            object owner = null, parametros = DBNull.Value;
            k.AS_GetRecords("P", -1, out _, 0, null, ref parametros, ref owner);
            // Index 4 is CommandText and index 5 is Params in contract order. The null text
            // arrives as "", and the DBNull params arrive as an array holding one empty string.
            Assert.Equal("", Sesion.UltimosArgumentos[4]);
            Assert.Equal(new object[] { "" }, Sesion.UltimosArgumentos[5]);
            Assert.Equal("", parametros);
            // DBNull sent as Generic's input also becomes {""}, so the server counts one element.
            Assert.Equal(1, k.Generic(DBNull.Value, out var salida));
            Assert.Equal(new object[] { "" }, salida);
            Assert.Equal(new object[] { "" }, k.AS_DataRequest("P", DBNull.Value));
        }

        [Fact]
        public void Errores_FaultSinTipoYEntradaNoArregloConTipo()
        {
            var k = Conectar();
            // Without a login, the server's FaultException text comes through unchanged as the
            // COMException message.
            Assert.Equal("Sesión no iniciada", Assert.Throws<COMException>(() => k.GenerarRMT(new object[0])).Message);
            // A string where the contract wants an array fails with InvalidCastException, reported
            // by its type name.
            Assert.StartsWith("System.InvalidCastException", Assert.Throws<COMException>(() => k.GenerarRMT("x")).Message);
        }

        [Fact]
        public void ConexionPerdida_ASReconectaASExecuteYGenericInforman()
        {
            // This test uses its own server so it can be stopped mid-test without touching the
            // class's server.
            var primero = new ServidorKBiResub(0);
            var k = Conectar(primero);
            k.ProgramLogin(new object[] { "ana", "clave" }, out _, out _);
            primero.Dispose();
            // A new server on the same port plays the application server coming back after a
            // restart.
            using var segundo = new ServidorKBiResub(primero.Puerto);
            object owner = null, parametros = null;
            // AS_Execute on the dropped connection must be reported, not retried.
            Assert.Throws<COMException>(() => k.AS_Execute("P", "DELETE FROM T", ref parametros, ref owner));
            Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente",
                Assert.Throws<COMException>(() => k.Generic(new object[0], out _)).Message);
            // AS_GetProviderNames reconnects, and the fresh session has no providers, so the
            // joined list is "".
            Assert.Equal("", k.AS_GetProviderNames());
            // The reconnect logged in again as ana, leaving exactly one session on the new server.
            Assert.Equal("ana", segundo.Sesiones.Single().Usuario);
        }
    }
}
