/*
 * Hosts the stub app server on a free loopback port for each test and checks what AppServerProxy
 * returns, converts and throws. xUnit builds a new instance per test, so the constructor opens a
 * fresh host, the proxy field is new, and Dispose aborts the host afterwards. The stub keeps
 * applied data in a static dictionary, so providers written by one test stay visible to later
 * tests in the same process and survive ReiniciarServidor, while server sessions do not.
 */
namespace AppServerComBridge.Tests
{
	using System;
	using System.Net;
	using System.Net.Sockets;
	using System.Runtime.InteropServices;
	using System.ServiceModel;
	using System.Text;
	using AppServerStub;
	using Xunit;

	// Drives AppServerProxy as the COM client does, against the stand-in app server hosted on a loopback port.
	public class AppServerProxyTests : IDisposable
	{
		private readonly string puerto;
		private ServiceHost host;
		private readonly AppServerProxy proxy = new AppServerProxy();

		public AppServerProxyTests()
		{
			// Port 0 lets the OS pick a free port; the listener is stopped right away so the host
			// can bind that same number.
			var libre = new TcpListener(IPAddress.Loopback, 0);
			libre.Start();
			puerto = ((IPEndPoint)libre.LocalEndpoint).Port.ToString();
			libre.Stop();
			host = AppServer.Abrir(puerto);
		}

		public void Dispose()
		{
			// Abort drops the host at once instead of waiting, as Close does, for open sessions
			// such as the proxy's to end.
			host.Abort();
		}

		private int Login(string usuario, out object datos, out string error)
		{
			proxy.Set_Appserver("localhost", puerto);
			return proxy.ProgramLogin(new object[] { usuario, "secreto" }, out datos, out error);
		}

		private void Conectar()
		{
			object datos;
			string error;
			Assert.Equal(0, Login("admin", out datos, out error));
		}

		private void ReiniciarServidor()
		{
			// Aborting ends the proxy's per-session server instance, so its next call meets a dead
			// channel; the new host listens on the same port and address.
			host.Abort();
			host = AppServer.Abrir(puerto);
		}

		[Fact]
		public void ProgramLogin_conecta_rechaza_usuario_vacio_y_sin_servidor_devuelve_el_error()
		{
			object datos;
			string error;
			Assert.Equal(0, Login("admin", out datos, out error));
			Assert.Equal(new object[] { "admin", "secreto" }, datos);
			Assert.Equal("", error);

			Assert.Equal(1, Login("", out datos, out error));
			Assert.Equal("Usuario requerido", error);

			// With the host gone, login failure is expected as return 1 with datos 0 and a
			// non-empty error, not as a COMException.
			host.Abort();
			Assert.Equal(1, proxy.ProgramLogin(new object[] { "admin", "secreto" }, out datos, out error));
			Assert.Equal(0, datos);
			Assert.NotEmpty(error);
		}

		[Fact]
		public void Llamadas_Midas_IAppServer()
		{
			Conectar();
			var delta = Encoding.UTF8.GetBytes("registro");
			int errores;
			object ownerData = null;
			// The stub returns null, which the test expects back as DBNull.Value; the delta is
			// stored under "midas" for the reads below.
			Assert.Equal(DBNull.Value, proxy.AS_ApplyUpdates("midas", delta, -1, out errores, ref ownerData));
			Assert.Equal(0, errores);

			int registros;
			object parametros = DBNull.Value;
			// The stub sets RecsOut to Count, so 7 comes back; a null CommandText is accepted, and
			// Params is expected back as "" whether DBNull or an array was sent.
			Assert.Equal(delta, proxy.AS_GetRecords("midas", 7, out registros, 0, null, ref parametros, ref ownerData));
			Assert.Equal(7, registros);
			Assert.Equal("", parametros);
			parametros = new object[] { "filtro" };
			proxy.AS_GetRecords("midas", 1, out registros, 0, "", ref parametros, ref ownerData);
			Assert.Equal("", parametros);

			// Contains rather than Equal, since the static store may also hold providers from
			// other tests, such as "reconexion".
			Assert.Contains("midas", ((string)proxy.AS_GetProviderNames()).Split(','));
			ownerData = "dueño";
			Assert.Equal("dueño", proxy.AS_GetParams("midas", ref ownerData));
			Assert.Equal("fila", proxy.AS_RowRequest("midas", "fila", 0, ref ownerData));
			// The stub returns the first element of Data, so DBNull.Value is expected to give ""
			// and a one-element array its element.
			Assert.Equal("", proxy.AS_DataRequest("midas", DBNull.Value));
			Assert.Equal("dato", proxy.AS_DataRequest("midas", new object[] { "dato" }));
			parametros = "p";
			proxy.AS_Execute("midas", "update", ref parametros, ref ownerData);
		}

		[Fact]
		public void Llamadas_Kactus()
		{
			Conectar();
			object salida;
			// The stub echoes the input and returns its length, so DBNull.Value is expected to
			// reach it as a one-element array holding "".
			Assert.Equal(1, proxy.Generic(DBNull.Value, out salida));
			Assert.Equal(new object[] { "" }, salida);
			// The stub returns its own DateTime.Now on the same machine, so a minute either way
			// covers the call.
			Assert.InRange(proxy.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
			proxy.ActualizarSalidas("RMT01");
			proxy.BuscarPathProgramaArreglo(new object[] { "RMT01" }, "", "A", "admin", out salida);
			// The stub appends .exe to each program name it receives.
			Assert.Equal(new object[] { "RMT01.exe" }, salida);
			Assert.Equal(3, proxy.GenerarRMT(new object[] { 1, 2, 3 }));
			proxy.AsignaEmpresa(new object[] { "01" });
			string error;
			Assert.Equal(0, proxy.EjecutarSQL(new object[] { "select 1" }, out salida, out error));
			Assert.Equal(new object[] { "select 1" }, salida);
			Assert.Equal("", error);
		}

		[Fact]
		public void Falla_del_servidor_llega_como_COMException()
		{
			Conectar();
			int registros;
			object parametros = DBNull.Value;
			object ownerData = null;
			// The stub throws a FaultException for an unknown provider; the proxy is expected to
			// rethrow it as COMException with the same message.
			var ex = Assert.Throws<COMException>(() => proxy.AS_GetRecords("ninguno", 1, out registros, 0, "", ref parametros, ref ownerData));
			Assert.Equal("Proveedor no encontrado: ninguno", ex.Message);
		}

		[Fact]
		public void Conexion_perdida_ingresa_de_nuevo_y_responde()
		{
			Conectar();
			var delta = Encoding.UTF8.GetBytes("reconexion");
			int cantidad;
			object ownerData = null;
			proxy.AS_ApplyUpdates("reconexion", delta, -1, out cantidad, ref ownerData);

			ReiniciarServidor();
			object parametros = DBNull.Value;
			// The restart ended the session, yet this read is expected to succeed; the delta is
			// still there because the stub's store is static.
			Assert.Equal(delta, proxy.AS_GetRecords("reconexion", 1, out cantidad, 0, "", ref parametros, ref ownerData));

			// Under Mono the first call after the server drops ends in TimeoutException, as when a reply never comes:
			// updates and SQL are then not resent, as the server may have applied them, but the session is restored.
			ReiniciarServidor();
			Assert.Throws<COMException>(() => proxy.AS_ApplyUpdates("reconexion", new byte[] { 1 }, -1, out cantidad, ref ownerData));
			Assert.Equal(delta, proxy.AS_GetRecords("reconexion", 1, out cantidad, 0, "", ref parametros, ref ownerData));

			ReiniciarServidor();
			object salida;
			string error;
			Assert.Throws<COMException>(() => proxy.EjecutarSQL(new object[] { "select 1" }, out salida, out error));
			Assert.Equal(0, proxy.EjecutarSQL(new object[] { "select 1" }, out salida, out error));
			Assert.Equal(new object[] { "select 1" }, salida);
		}

		[Fact]
		public void Dispose_cierra_el_canal()
		{
			Conectar();
			proxy.Dispose();
			// After Dispose a call fails with COMException instead of reconnecting as it does
			// after a server restart.
			Assert.Throws<COMException>(() => proxy.BuscarFechaServidor());
		}
	}
}
