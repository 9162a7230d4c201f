/*
 * Tests KSoTipva end to end against the KSoTipvaServer process that AppServerFixture starts once
 * and shares with every test in the class. Each test builds its own client, points it at the
 * fixture port, logs in and makes one call. It then checks either the returned values or the line
 * the server printed for the request. Provider tables live in the shared process, so each test
 * uses its own provider names. Tests that call Restart drop every open session; that is how the
 * dropped-session paths are reached.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace KSoTipvaBD.Tests
{
    //Cada prueba usa KSoTipva como lo hace el cliente COM: Set_Appserver, ProgramLogin y la llamada
    public class KSoTipvaTests : IClassFixture<AppServerFixture>
    {
        private readonly AppServerFixture server;
        /// <summary>
        /// Passed by ref to the provider calls of one test. xUnit creates a new instance of the
        /// class for each test, so this starts as null every time.
        /// </summary>
        private object ownerData = null;

        public KSoTipvaTests(AppServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Returns the client even when the login is refused, so tests can inspect the code and the
        /// message. The password is always the same.
        /// </summary>
        private KSoTipva Connect(string user, out int login, out object dataOut, out string txtError)
        {
            KSoTipva kso = new KSoTipva();
            kso.Set_Appserver("127.0.0.1", server.Port.ToString());
            login = kso.ProgramLogin(new object[] { user, "secreto" }, out dataOut, out txtError);
            return kso;
        }

        private KSoTipva Connect()
        {
            int login;
            object dataOut;
            string txtError;
            KSoTipva kso = Connect("ana", out login, out dataOut, out txtError);
            Assert.Equal(0, login);
            return kso;
        }

        /// <summary>
        /// ToArray&lt;object&gt;() turns the row arrays into one object[] of rows, which the server
        /// casts and walks item by item. MaxErrors is -1.
        /// </summary>
        private object Apply(KSoTipva kso, string provider, out int errorCount, params object[][] delta)
        {
            return kso.AS_ApplyUpdates(provider, delta.ToArray<object>(), -1, out errorCount, ref ownerData);
        }

        [Fact]
        public void ProgramLogin_signs_in_with_the_user_sent()
        {
            int login;
            object dataOut;
            string txtError;
            using (KSoTipva kso = Connect("ana", out login, out dataOut, out txtError))
            {
                Assert.Equal(0, login);
                Assert.Equal(new object[] { "ana" }, dataOut);
                Assert.Equal("", txtError);
            }
        }

        [Fact]
        public void ProgramLogin_returns_the_refusal_and_the_failure_to_connect()
        {
            int login;
            object dataOut;
            string txtError;
            using (KSoTipva kso = Connect(" ", out login, out dataOut, out txtError))
            {
                // A user that is only a space counts as blank, so the server answers 1 with its
                // blank-user message.
                Assert.Equal(1, login);
                Assert.Equal("Usuario en blanco: ingrese el usuario", txtError);
            }

            // A port from FreePort has no listener, so the connection fails. The test expects code
            // 1, dataOut 0 and a message that names the host.
            KSoTipva unreachable = new KSoTipva();
            unreachable.Set_Appserver("127.0.0.1", AppServerFixture.FreePort().ToString());
            Assert.Equal(1, unreachable.ProgramLogin(new object[] { "ana", "secreto" }, out dataOut, out txtError));
            Assert.Equal(0, dataOut);
            Assert.Contains("127.0.0.1", txtError);
        }

        [Fact]
        public void Provider_data_is_read_back()
        {
            using (KSoTipva kso = Connect())
            {
                int errorCount, recsOut;
                Apply(kso, "Lectura", out errorCount, new object[] { 1, "Ana" }, new object[] { 2, "Luis" });
                object parameters = new object[0];
                // Count 1 takes only the first stored row in insertion order, so only key 1 comes
                // back and RecsOut is 1.
                Assert.Equal(new object[] { new object[] { 1, "Ana" } }, kso.AS_GetRecords("Lectura", 1, out recsOut, 0, "", ref parameters, ref ownerData));
                Assert.Equal(1, recsOut);
                Assert.Contains("Lectura", ((string)kso.AS_GetProviderNames()).Split(','));
                // AS_RowRequest matches on the first element of Row, the key. AS_DataRequest
                // returns the rows whose key is in Data, so key 3, which has no row, is simply
                // absent.
                Assert.Equal(new object[] { 2, "Luis" }, kso.AS_RowRequest("Lectura", new object[] { 2 }, 0, ref ownerData));
                Assert.Equal(new object[] { new object[] { 2, "Luis" } }, kso.AS_DataRequest("Lectura", new object[] { 2, 3 }));
            }
        }

        [Fact]
        public void ApplyUpdates_returns_DBNull_when_all_applied_and_else_the_errors()
        {
            using (KSoTipva kso = Connect())
            {
                int errorCount;
                // Both rows carry key 1, so the second replaces the first and nothing fails. The
                // server answers null for no errors, and the test expects the client to give
                // DBNull.Value for it.
                Assert.Equal(DBNull.Value, Apply(kso, "Escritura", out errorCount, new object[] { 1, "Ana" }, new object[] { 1, "Ana Maria" }));
                Assert.Equal(0, errorCount);
                Assert.Equal(new object[] { 1, "Ana Maria" }, kso.AS_RowRequest("Escritura", new object[] { 1 }, 0, ref ownerData));

                // The string is not an object[], so the server counts it as one error and returns
                // it in the error array. The row with key 2 is still stored.
                object delta = new object[] { new object[] { 2, "Luis" }, "no es fila" };
                Assert.Equal(new object[] { "no es fila" }, kso.AS_ApplyUpdates("Escritura", delta, -1, out errorCount, ref ownerData));
                Assert.Equal(1, errorCount);
            }
        }

        [Fact]
        public void Execute_keeps_the_params_that_GetParams_returns()
        {
            using (KSoTipva kso = Connect())
            {
                object parameters = new object[] { "01", 5 };
                // The server keeps CommandText and Params together per provider, so AS_GetParams
                // gives back the pair {command, params}.
                kso.AS_Execute("Comando", "UPDATE NM_EMPLE SET ACT_ESTA = ?", ref parameters, ref ownerData);
                Assert.Equal(new object[] { "UPDATE NM_EMPLE SET ACT_ESTA = ?", new object[] { "01", 5 } }, kso.AS_GetParams("Comando", ref ownerData));
            }
        }

        [Fact]
        public void Generic_returns_the_server_answer()
        {
            using (KSoTipva kso = Connect())
            {
                object dataOut;
                // The server answers with the count of items sent and the items reversed: {1, "b",
                // 3.5} gives 3 and {3.5, "b", 1}.
                Assert.Equal(3, kso.Generic(new object[] { 1, "b", 3.5 }, out dataOut));
                Assert.Equal(new object[] { 3.5, "b", 1 }, dataOut);
            }
        }

        [Fact]
        public void BuscarFechaServidor_returns_the_server_clock()
        {
            // The server answers with its own DateTime.Now on this machine. The one-minute window
            // on each side absorbs the time the call takes.
            using (KSoTipva kso = Connect())
                Assert.InRange(kso.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas_records_each_exit_in_the_session()
        {
            using (KSoTipva kso = Connect())
            {
                // The server keeps exits in its per-session instance, so the log line of the
                // second call lists both codes in call order.
                kso.ActualizarSalidas("NOM001");
                kso.ActualizarSalidas("NOM002");
                Assert.Equal("ActualizarSalidas \"NOM002\" salidas={\"NOM001\", \"NOM002\"}", server.Line("ActualizarSalidas \"NOM002\""));
            }
        }

        [Fact]
        public void BuscarPathProgramaArreglo_returns_a_path_for_each_program()
        {
            using (KSoTipva kso = Connect())
            {
                object dataOut;
                kso.BuscarPathProgramaArreglo(new object[] { "NOM001", "SEL002" }, "C:\\Kactus", "A", "ana", out dataOut);
                Assert.Equal(new object[] { "C:\\Kactus\\NOM001.exe", "C:\\Kactus\\SEL002.exe" }, dataOut);
            }
        }

        [Fact]
        public void GenerarRMT_returns_the_server_answer()
        {
            // The server answers with the number of items sent, here 2.
            using (KSoTipva kso = Connect())
                Assert.Equal(2, kso.GenerarRMT(new object[] { "01", "2026" }));
        }

        [Fact]
        public void AsignaEmpresa_assigns_the_company_to_the_session()
        {
            using (KSoTipva kso = Connect())
            {
                // AsignaEmpresa returns nothing, so the check reads the server's log line instead.
                // That line echoes the array sent and the company the session now holds.
                kso.AsignaEmpresa(new object[] { "EMP07" });
                Assert.Equal("AsignaEmpresa {\"EMP07\"} empresa={\"EMP07\"}", server.Line("AsignaEmpresa {\"EMP07\"}"));
            }
        }

        [Fact]
        public void EjecutarSQL_returns_the_server_answer()
        {
            using (KSoTipva kso = Connect())
            {
                object dataOut;
                string error;
                // A first item that is not blank gives 0, an empty message and the input echoed
                // back as dataOut.
                Assert.Equal(0, kso.EjecutarSQL(new object[] { "SELECT * FROM GN_EMPRE WHERE COD_EMPR = ?", 1 }, out dataOut, out error));
                Assert.Equal(new object[] { "SELECT * FROM GN_EMPRE WHERE COD_EMPR = ?", 1 }, dataOut);
                Assert.Equal("", error);
            }
        }

        [Fact]
        public void Dropped_session_is_recovered_by_the_calls_that_reconnect_only()
        {
            KSoTipva kso = Connect();
            // Restarting ends the session the client logged into. EjecutarSQL is still expected to
            // succeed, and the new process is expected to have logged a ProgramLogin with the
            // saved user and password. That means the client logged in again and repeated the
            // call.
            server.Restart();
            object dataOut;
            string error;
            Assert.Equal(0, kso.EjecutarSQL(new object[] { "SELECT 2" }, out dataOut, out error));
            Assert.Equal(new object[] { "SELECT 2" }, dataOut);
            Assert.Equal("ProgramLogin {\"ana\", \"secreto\"}", server.Line("ProgramLogin"));

            server.Restart();
            // After a second restart, Generic is expected to fail with the inactivity message
            // instead of logging in again.
            COMException ex = Assert.Throws<COMException>(() => kso.Generic(new object[] { 1 }, out dataOut));
            Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente", ex.Message);

            //Sin servidor el nuevo ingreso falla y la llamada no se repite
            kso.Set_Appserver("127.0.0.1", AppServerFixture.FreePort().ToString());
            // With no listener on the new port, the new login fails. The exception message is
            // expected to name the host.
            ex = Assert.Throws<COMException>(() => kso.EjecutarSQL(new object[] { "SELECT 3" }, out dataOut, out error));
            Assert.Contains("127.0.0.1", ex.Message);
        }

        [Fact]
        public void Dropped_session_reports_the_refusal_of_the_saved_login()
        {
            int login;
            object dataOut;
            string txtError;
            using (KSoTipva kso = Connect("", out login, out dataOut, out txtError))
            {
                // The first login used an empty user and was refused. After the restart, a
                // provider call is expected to surface that same refusal text as the exception
                // message.
                server.Restart();
                COMException ex = Assert.Throws<COMException>(() => kso.AS_GetProviderNames());
                Assert.Equal("Usuario en blanco: ingrese el usuario", ex.Message);
            }
        }

        [Fact]
        public void Server_fault_reaches_the_caller_as_COMException()
        {
            using (KSoTipva kso = new KSoTipva())
            {
                kso.Set_Appserver("127.0.0.1", server.Port.ToString());
                // There is no ProgramLogin here, so the server answers every operation except
                // ProgramLogin with a fault. The test expects that fault text, unchanged, as the
                // COMException message.
                COMException ex = Assert.Throws<COMException>(() => kso.AS_GetProviderNames());
                Assert.Equal("La sesion no ha iniciado: AS_GetProviderNames requiere ProgramLogin", ex.Message);
            }
        }

        [Fact]
        public void Dispose_closes_the_channel_or_aborts_it_when_faulted()
        {
            KSoTipva kso = Connect();
            kso.Dispose();
            // After Dispose, a call is expected to fail with a message that mentions
            // ObjectDisposedException.
            COMException ex = Assert.Throws<COMException>(() => kso.BuscarFechaServidor());
            Assert.Contains("ObjectDisposedException", ex.Message);

            KSoTipva faulted = Connect();
            server.Restart();
            // The restart kills the process behind the open channel, so the first call fails on
            // the broken connection.
            Assert.Throws<COMException>(() => faulted.BuscarFechaServidor());
            //La segunda llamada ya no puede escribir en la conexion y el canal queda en Faulted
            Assert.Throws<COMException>(() => faulted.BuscarFechaServidor());
            // The test passes only if Dispose does not throw on the faulted channel.
            faulted.Dispose();
        }

        [Fact]
        public void DBNull_is_sent_as_an_empty_string()
        {
            using (KSoTipva kso = Connect())
            {
                int errorCount;
                Apply(kso, "Vacios", out errorCount, new object[] { "", "sin clave" });
                // The stored key is the empty string. AS_DataRequest finds that row only if
                // DBNull.Value arrives as an array holding "", and Generic answering 1 and {""}
                // for DBNull shows the same conversion.
                Assert.Equal(new object[] { new object[] { "", "sin clave" } }, kso.AS_DataRequest("Vacios", DBNull.Value));
                object dataOut;
                Assert.Equal(1, kso.Generic(DBNull.Value, out dataOut));
                Assert.Equal(new object[] { "" }, dataOut);
            }
        }

        [Fact]
        public void GetRecords_sends_Params_as_an_array_and_CommandText_never_null()
        {
            using (KSoTipva kso = Connect())
            {
                int recsOut;
                object[] cases = { DBNull.Value, 7, new object[] { "a", 2 } };
                // Each Params value is paired with the text the server is expected to log for it:
                // DBNull becomes {""}, the scalar 7 becomes {7} and the array goes as it is.
                string[] sent = { "{\"\"}", "{7}", "{\"a\", 2}" };
                for (int i = 0; i < cases.Length; i++)
                {
                    object parameters = cases[i];
                    kso.AS_GetRecords("Parametros" + i, -1, out recsOut, 0, null, ref parameters, ref ownerData);
                    // Whatever was passed, the ref Params is expected to come back as an empty
                    // string.
                    Assert.Equal("", parameters);
                    // The expected line is the operation, the quoted provider name, Count -1,
                    // Options 0, the null CommandText logged as "", and the Params text from the
                    // table above.
                    Assert.Equal("AS_GetRecords \"Parametros" + i + "\" -1 0 \"\" " + sent[i], server.Line("AS_GetRecords \"Parametros" + i + "\""));
                }
            }
        }
    }
}
