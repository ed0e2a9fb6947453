// Stand-in for the Kactus app server (the product's business back end, which can't be had here).
// It answers the WCF contract IAppServerWcf with values computed from what it is sent, so that
// AppServerProxy can be run and tested; it is not the real server.
namespace AppServerStub
{
	using System;
	using System.Collections.Concurrent;
	using System.Linq;
	using System.ServiceModel;
	using AppServerComBridge.ServiceReference;

	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
	public class AppServer : IAppServerWcf
	{
		private static readonly ConcurrentDictionary<string, object> datos = new ConcurrentDictionary<string, object>();

		public static void Main(string[] args)
		{
			var host = Abrir(args[0]);
			Console.WriteLine("Escuchando en " + host.Description.Endpoints[0].Address);
			Console.ReadLine();
			host.Close();
		}

		// Hospeda el servicio en la dirección que arma KactusDiscovery.ServiceWrapper para localhost.
		public static ServiceHost Abrir(string puerto)
		{
			var host = new ServiceHost(typeof(AppServer));
			host.AddServiceEndpoint(typeof(IAppServerWcf), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + puerto + "/" + typeof(IAppServerWcf).Name);
			host.Open();
			return host;
		}

		private static void Log(string operacion, params object[] enviado)
		{
			Console.WriteLine(operacion + "(" + Texto(enviado) + ")");
		}

		private static string Texto(object valor)
		{
			var arreglo = valor as object[];
			if (arreglo != null)
			{
				return "[" + string.Join(", ", arreglo.Select(Texto)) + "]";
			}
			var bytes = valor as byte[];
			return bytes != null ? "byte[" + bytes.Length + "]" : Convert.ToString(valor);
		}

		public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
		{
			Log("AS_ApplyUpdates", ProviderName, Delta, MaxErrors, OwnerData);
			datos[ProviderName] = Delta;
			ErrorCount = 0;
			return null;
		}

		public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
		{
			Log("AS_GetRecords", ProviderName, Count, Options, CommandText, Params, OwnerData);
			object registros;
			if (!datos.TryGetValue(ProviderName, out registros))
			{
				throw new FaultException("Proveedor no encontrado: " + ProviderName);
			}
			RecsOut = Count;
			return registros;
		}

		public object AS_DataRequest(string ProviderName, object[] Data)
		{
			Log("AS_DataRequest", ProviderName, Data);
			return Data[0];
		}

		public object AS_GetProviderNames()
		{
			Log("AS_GetProviderNames");
			return string.Join(",", datos.Keys);
		}

		public object AS_GetParams(string ProviderName, ref object OwnerData)
		{
			Log("AS_GetParams", ProviderName, OwnerData);
			return OwnerData;
		}

		public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
		{
			Log("AS_RowRequest", ProviderName, Row, RequestType, OwnerData);
			return Row;
		}

		public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
		{
			Log("AS_Execute", ProviderName, CommandText, Params, OwnerData);
		}

		public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
		{
			Log("ProgramLogin", pDataIN);
			pDataOUT = null;
			if (string.IsNullOrEmpty(Convert.ToString(pDataIN[0])))
			{
				pStError = "Usuario requerido";
				return 1;
			}
			pDataOUT = pDataIN;
			pStError = "";
			return 0;
		}

		public int Generic(object[] pDataIN, out object[] pDataOUT)
		{
			Log("Generic", pDataIN);
			pDataOUT = pDataIN;
			return pDataIN.Length;
		}

		public DateTime BuscarFechaServidor()
		{
			Log("BuscarFechaServidor");
			return DateTime.Now;
		}

		public void ActualizarSalidas(string pStCodProg)
		{
			Log("ActualizarSalidas", pStCodProg);
		}

		public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
		{
			Log("BuscarPathProgramaArreglo", pArrPrograma, pStParams, pStTipUsua, pStCodUsua);
			pDataOUT = pArrPrograma.Select(programa => (object)(programa + ".exe")).ToArray();
		}

		public int GenerarRMT(object[] pDataIN)
		{
			Log("GenerarRMT", pDataIN);
			return pDataIN.Length;
		}

		public void AsignaEmpresa(object[] pDataIN)
		{
			Log("AsignaEmpresa", pDataIN);
		}

		public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
		{
			Log("EjecutarSQL", pDataIN);
			pDataOUT = pDataIN;
			pStError = "";
			return 0;
		}
	}
}
