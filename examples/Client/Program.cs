// Does what the Delphi MIDAS client does through COM:
// Client.exe <host> <port> <user> <password> <provider> <text>
namespace Client
{
	using System;
	using System.Runtime.InteropServices;
	using System.Text;
	using AppServerComBridge;

	public static class Program
	{
		/// <summary>
		/// Expects six arguments in the usage order; the provider name both stores the text and
		/// reads it back.
		/// </summary>
		public static void Main(string[] args)
		{
			var proxy = new AppServerProxy();
			try
			{
				proxy.Set_Appserver(args[0], args[1]);
				object datosLogin;
				string error;
				// A return of 1 means login failed and error holds the reason, so no data call is
				// made.
				if (proxy.ProgramLogin(new object[] { args[2], args[3] }, out datosLogin, out error) == 1)
				{
					Console.WriteLine(error);
					return;
				}
				Console.WriteLine("Fecha del servidor: " + proxy.BuscarFechaServidor());
				int errores;
				object ownerData = null;
				proxy.AS_ApplyUpdates(args[4], Encoding.UTF8.GetBytes(args[5]), -1, out errores, ref ownerData);
				Console.WriteLine("Errores: " + errores);
				int registros;
				object parametros = DBNull.Value;
				// The returned object is cast to byte[] and decoded as UTF-8, as the text was
				// sent.
				var datos = (byte[])proxy.AS_GetRecords(args[4], -1, out registros, 0, "", ref parametros, ref ownerData);
				Console.WriteLine("Datos: " + Encoding.UTF8.GetString(datos));
				proxy.Dispose();
			}
			catch (COMException ex)
			{
				// Server faults arrive as COMException; its message is printed.
				Console.WriteLine(ex.Message);
			}
		}
	}
}
