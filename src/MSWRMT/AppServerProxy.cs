/*
 * Exposes a WCF application-server channel to COM clients: each COM call is forwarded to the
 * IAppServerWcf channel in com, and WCF faults and errors come back as COMException. Set_Appserver
 * must run first, because it builds com and records the server and port. ProgramLogin records its
 * input so that InicializaServer can rebuild the channel and log in again. After a
 * CommunicationException, several methods call InicializaServer and repeat their call once.
 * Timeouts and other errors are turned into COMException text.
 */
namespace AppServerComBridge
{
	using System.Runtime.InteropServices;
	using System;
	using Midas;
	using System.Diagnostics.CodeAnalysis;
	using AppServerComBridge.ServiceReference;

	/// <summary>
	/// AutoDual publishes a class interface that COM clients can call by dispatch or by vtable, and
	/// the ProgId lets them create the object by name.
	/// </summary>
	[ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true), Guid("F79CCF0A-37AA-4108-A201-AFDBA962A347"), ProgId("KBpCaEvaBD.KBpCaEva")]
	public class AppServerProxy : IAppServerProxy, IAppServer, IDisposable
	{
		/// <summary>
		/// Appended after the exception type name in communication and timeout errors; it tells the
		/// user that the inactivity time was exceeded and asks them to log in again.
		/// </summary>
		string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
		/// <summary>
		/// Null until Set_Appserver runs. A call made before then throws NullReferenceException,
		/// which the general catch reports as a COMException.
		/// </summary>
		private IAppServerWcf com;

		/// <summary>
		/// Input of the most recent ProgramLogin, kept so that InicializaServer can repeat the same
		/// login on a new channel.
		/// </summary>
		private object g_data_in;
		private object g_data_out;
		private string g_Txterror;
		/// <summary>
		/// Endpoint from the last Set_Appserver call, reused when InicializaServer rebuilds the
		/// channel.
		/// </summary>
		private string g_servidor;
		private string g_puerto;

		public AppServerProxy()
		{
		}

		/// <summary>
		/// Builds a new channel to the stored server and port, then replays the stored login.
		/// ProgramLogin returns 1 for communication and timeout failures instead of throwing, so a
		/// failed reconnect surfaces here as a COMException carrying the server or WCF message.
		/// </summary>
		private void InicializaServer()
		{
			Set_Appserver(g_servidor, g_puerto);
			if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
			{
				throw new COMException(g_Txterror);
			}
		}
		#region IAppServerClass Members

		/// <summary>
		/// Forwards the update. A CommunicationException triggers one reconnect and retry. A
		/// timeout triggers a reconnect but is still reported to the caller, who must resend the
		/// delta.
		/// </summary>
		public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
		{
			object totalRetorno;
			try
			{
				totalRetorno = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
				if (totalRetorno == null)
				{
					// DBNull.Value marshals to COM as a null variant, so the client gets Null
					// rather than Empty.
					return DBNull.Value;
				}
				return totalRetorno;
			}
			catch (System.ServiceModel.FaultException ex)
			{
				throw new COMException(ex.Message);
			}
			catch (System.ServiceModel.CommunicationException)
			{
				// The retry runs inside the catch block, so a second failure is not handled by the
				// sibling catches and escapes as the raw WCF exception.
				InicializaServer();
				totalRetorno = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
				if (totalRetorno == null)
				{
					return DBNull.Value;
				}
				return totalRetorno;
			}
			catch (TimeoutException ex)
			{
				InicializaServer();
				throw new COMException(ex.GetType().FullName + Message);
			}
			catch (Exception ex)
			{
				throw new COMException(ex.GetType().FullName + ex.Message);
			}
		}

		/// <summary>
		/// Normalizes the COM arguments before forwarding: a null CommandText becomes "", and
		/// Params always reaches the service as an object array. DBNull becomes {""}, an existing
		/// array passes through unchanged, and any other value is wrapped. For example, Params = 5
		/// becomes {5}.
		/// </summary>
		public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
		{
			if (CommandText == null)
			{
				CommandText = "";
			}
			if (Params is DBNull)
			{
				Params = "";
			}
			object[] miParams;
			if ((Params is object[]) && !(Params is DBNull))
			{
				miParams = (object[])Params;
			}
			else
			{
				miParams = new object[1];
				miParams[0] = Params;
			}

			object totalRetorno;
			try
			{
				totalRetorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref miParams, ref OwnerData);
				// Params is set to "" after the call, and miParams is not copied back, so the COM
				// caller never receives the parameter values the service returns.
				Params = "";
				return totalRetorno;

			}

			catch (System.ServiceModel.FaultException ex)
			{
				throw new COMException(ex.Message);
			}
			catch (System.ServiceModel.CommunicationException)
			{
				InicializaServer();
				totalRetorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref miParams, ref OwnerData);
				Params = "";
				return totalRetorno;
			}
			catch (TimeoutException)
			{
				// Unlike AS_ApplyUpdates, a timeout here reconnects and retries the read once.
				InicializaServer();
				totalRetorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref miParams, ref OwnerData);
				Params = "";
				return totalRetorno;
			}
			catch (Exception ex)
			{
				throw new COMException(ex.GetType().FullName + ex.Message);
			}
		}

		/// <summary>
		/// DBNull is sent as {""}; any other value must already be an object array. The cast sits
		/// outside the try, so a non-array Data escapes as InvalidCastException rather than
		/// COMException.
		/// </summary>
		public object AS_DataRequest(string ProviderName, object Data)
		{
			object[] miData;
			if (!(Data is DBNull))
			{
				miData = (object[])Data;
			}
			else
			{
				miData = new object[1];
				miData[0] = "";
			}
			try
			{
				return com.AS_DataRequest(ProviderName, miData);
			}

			catch (System.ServiceModel.FaultException ex)
			{
				throw new COMException(ex.Message);
			}
			catch (System.ServiceModel.CommunicationException)
			{
				InicializaServer();
				return com.AS_DataRequest(ProviderName, miData);
			}
			catch (TimeoutException ex)
			{
				throw new COMException(ex.GetType().FullName + Message);
			}
			catch (Exception ex)
			{
				throw new COMException(ex.GetType().FullName + ex.Message);
			}
		}

		/// <summary>
		/// A communication error gets one reconnect and retry; a timeout is reported with the
		/// re-login message and no reconnect.
		/// </summary>
		public object AS_GetProviderNames()
		{
			try
			{
				return com.AS_GetProviderNames();
			}

			catch (System.ServiceModel.FaultException ex)
			{
				throw new COMException(ex.Message);
			}
			catch (System.ServiceModel.CommunicationException)
			{
				InicializaServer();
				return com.AS_GetProviderNames();
			}
			catch (TimeoutException ex)
			{
				throw new COMException(ex.GetType().FullName + Message);
			}
			catch (Exception ex)
			{
				throw new COMException(ex.GetType().FullName + ex.Message);
			}
		}

		/// <summary>
		/// Uses the same recovery as AS_GetProviderNames: reconnect and retry once on a
		/// communication error; report a timeout without reconnecting.
		/// </summary>
		public object AS_GetParams(string ProviderName, ref object OwnerData)
		{
			try
			{
				return com.AS_GetParams(ProviderName, ref OwnerData);
			}

			catch (System.ServiceModel.FaultException ex)
			{
				throw new COMException(ex.Message);
			}
			catch (System.ServiceModel.CommunicationException)
			{
				InicializaServer();
				return com.AS_GetParams(ProviderName, ref OwnerData);
			}
			catch (TimeoutException ex)
			{
				throw new COMException(ex.GetType().FullName + Message);
			}
			catch (Exception ex)
			{
				throw new COMException(ex.GetType().FullName + ex.Message);
			}
		}

		/// <summary>
		/// Uses the same recovery as AS_GetParams; OwnerData is passed by reference both times, so
		/// the caller receives the value from the call that succeeds.
		/// </summary>
		public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
		{
			try
			{
				return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
			}

			catch (System.ServiceModel.FaultException ex)
			{
				throw new COMException(ex.Message);
			}
			catch (System.ServiceModel.CommunicationException)
			{
				InicializaServer();
				return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
			}
			catch (TimeoutException ex)
			{
				throw new COMException(ex.GetType().FullName + Message);
			}
			catch (Exception ex)
			{
				throw new COMException(ex.GetType().FullName + ex.Message);
			}
		}

		/// <summary>
		/// Has no reconnect or retry: a communication error becomes a COMException carrying only
		/// the WCF message.
		/// </summary>
		public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
		{
			try
			{
				com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
				return;
			}
			catch (System.ServiceModel.FaultException ex)
			{
				throw new COMException(ex.Message);
			}
			catch (System.ServiceModel.CommunicationException ex)
			{
				throw new COMException(ex.Message);
			}
			catch (TimeoutException ex)
			{
				throw new COMException(ex.GetType().FullName + Message);
			}
			catch (Exception ex)
			{
				throw new COMException(ex.GetType().FullName + ex.Message);
			}
		}

		#endregion IAppServerClass Members

		/// <summary>
		/// Stores the endpoint before building the channel, so a later InicializaServer targets the
		/// same server and port. Each call replaces com with the channel of a new ServiceWrapper.
		/// </summary>
		public void Set_Appserver(string servidor, string puerto)
		{
			g_servidor = servidor;
			g_puerto = puerto;
			var wrapper = new KactusDiscovery.ServiceWrapper<IAppServerWcf>(servidor, puerto);
			com = wrapper.Channel;
		}

		private void OnChannelFaulted(object sender, EventArgs e)
		{
		}

		#region AppServerProxy Members

		/// <summary>
		/// Returns the service code and output. A communication failure or timeout yields 1, output
		/// 0 and the exception message instead of an exception, and InicializaServer relies on that
		/// result.
		/// </summary>
		public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
		{
			try
			{
				// Saved before the cast and the call, so even a login that fails becomes the input
				// that InicializaServer replays.
				g_data_in = p_data_in;
				var arrData = (object[])p_data_in;
				object[] totalRetorno;
				int codRetorno;
				codRetorno = com.ProgramLogin(arrData, out totalRetorno, out p_txtError);
				p_data_out = totalRetorno;
				return codRetorno;
			}
			catch (System.ServiceModel.FaultException ex)
			{
				throw new COMException(ex.Message);
			}
			catch (System.ServiceModel.CommunicationException ex)
			{
				// A boxed integer 0 stands in for the output array on failure.
				p_data_out = 0;
				p_txtError = ex.Message;
				return 1;
			}
			catch (TimeoutException ex)
			{
				p_data_out = 0;
				p_txtError = ex.Message;
				return 1;
			}
			catch (Exception ex)
			{
				throw new COMException(ex.Message);
			}
		}

		/// <summary>
		/// DBNull input is sent as {""}; other input must be an object array, because the cast runs
		/// outside the try. There is no reconnect: communication errors and timeouts become
		/// COMException with the re-login message.
		/// </summary>
		public int Generic(object pDataIN, out object pDataOUT)
		{
			object[] arrData;
			if (pDataIN is DBNull)
			{
				arrData = new object[1];
				arrData[0] = "";
			}
			else
			{
				arrData = (object[])pDataIN;
			}

			try
			{
				object[] totalRetorno;
				int codRetorno;
				codRetorno = com.Generic(arrData, out totalRetorno);
				pDataOUT = totalRetorno;
				return codRetorno;
			}
			catch (System.ServiceModel.FaultException ex)
			{
				throw new COMException(ex.Message);
			}
			catch (System.ServiceModel.CommunicationException ex)
			{
				throw new COMException(ex.GetType().FullName + Message);
			}
			catch (TimeoutException ex)
			{
				throw new COMException(ex.GetType().FullName + Message);
			}
			catch (Exception ex)
			{
				throw new COMException(ex.GetType().FullName + ex.Message);
			}
		}

		/// <summary>
		/// From here on, the methods do not reconnect. Their messages put two spaces between the
		/// exception type name and the text.
		/// </summary>
		public DateTime BuscarFechaServidor()
		{
			try
			{
				return com.BuscarFechaServidor();
			}
			catch (System.ServiceModel.FaultException ex)
			{
				throw new COMException(ex.Message);
			}
			catch (System.ServiceModel.CommunicationException ex)
			{
				throw new COMException(ex.GetType().FullName + "  " + Message);
			}
			catch (TimeoutException ex)
			{
				throw new COMException(ex.GetType().FullName + "  " + Message);
			}
			catch (Exception ex)
			{
				throw new COMException(ex.GetType().FullName + "  " + ex.Message);
			}
		}
		public void ActualizarSalidas(string pStCodProg)
		{
			try
			{
				com.ActualizarSalidas(pStCodProg);
			}
			catch (System.ServiceModel.FaultException ex)
			{
				throw new COMException(ex.Message);
			}
			catch (System.ServiceModel.CommunicationException ex)
			{
				throw new COMException(ex.GetType().FullName + "  " + Message);
			}
			catch (TimeoutException ex)
			{
				throw new COMException(ex.GetType().FullName + "  " + Message);
			}
			catch (Exception ex)
			{
				throw new COMException(ex.GetType().FullName + "  " + ex.Message);
			}
		}

		/// <summary>
		/// The program list must be an object array; the service's result array is handed back
		/// through pDataOUT.
		/// </summary>
		public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
		{
			try
			{
				var arrPrograma = (object[])pArrPrograma;
				object[] retArrData;
				com.BuscarPathProgramaArreglo(arrPrograma, pStParams, pStTipUsua, pStCodUsua, out retArrData);
				pDataOUT = retArrData;
			}

			catch (System.ServiceModel.FaultException ex)
			{
				throw new COMException(ex.Message);
			}
			catch (System.ServiceModel.CommunicationException ex)
			{
				throw new COMException(ex.GetType().FullName + "  " + Message);
			}
			catch (TimeoutException ex)
			{
				throw new COMException(ex.GetType().FullName + "  " + Message);
			}
			catch (Exception ex)
			{
				throw new COMException(ex.GetType().FullName + "  " + ex.Message);
			}
		}

		public int GenerarRMT(object pDataIN)
		{
			try
			{
				var arrData = (object[])pDataIN;
				return com.GenerarRMT(arrData);
			}
			catch (System.ServiceModel.FaultException ex)
			{
				throw new COMException(ex.Message);
			}
			catch (System.ServiceModel.CommunicationException ex)
			{
				throw new COMException(ex.GetType().FullName + "  " + Message);
			}
			catch (TimeoutException ex)
			{
				throw new COMException(ex.GetType().FullName + "  " + Message);
			}
			catch (Exception ex)
			{
				throw new COMException(ex.GetType().FullName + "  " + ex.Message);
			}
		}

		public void AsignaEmpresa(object pDataIN)
		{
			try
			{
				var arrData = (object[])pDataIN;
				com.AsignaEmpresa(arrData);
			}
			catch (System.ServiceModel.FaultException ex)
			{
				throw new COMException(ex.Message);
			}
			catch (System.ServiceModel.CommunicationException ex)
			{
				throw new COMException(ex.GetType().FullName + "  " + Message);
			}
			catch (TimeoutException ex)
			{
				throw new COMException(ex.GetType().FullName + "  " + Message);
			}
			catch (Exception ex)
			{
				throw new COMException(ex.GetType().FullName + "  " + ex.Message);
			}
		}

		/// <summary>
		/// A communication error leads to a reconnect and one repeat of the SQL call, which may
		/// execute the statement a second time. A timeout reconnects but still throws, so the
		/// caller decides whether to resend.
		/// </summary>
		public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
		{

			try
			{
				var arrData = (object[])pDataIN;
				object[] ret_arrData;
				int codRetorno;
				codRetorno = com.EjecutarSQL(arrData, out ret_arrData, out pStError);
				pDataOUT = ret_arrData;

				return codRetorno;
			}

			catch (System.ServiceModel.FaultException ex)
			{
				throw new COMException(ex.Message);
			}
			catch (System.ServiceModel.CommunicationException)
			{
				InicializaServer();
				var arrData = (object[])pDataIN;
				object[] ret_arrData;
				int codRetorno;
				codRetorno = com.EjecutarSQL(arrData, out ret_arrData, out pStError);
				pDataOUT = ret_arrData;
				return codRetorno;
			}
			catch (TimeoutException ex)
			{
				InicializaServer();
				throw new COMException(ex.GetType().FullName + "  " + Message);
			}
			catch (Exception ex)
			{
				throw new COMException(ex.GetType().FullName + "  " + ex.Message);
			}
		}

		/// <summary>
		/// Abort is used for a faulted channel because Close on a faulted WCF channel throws. A
		/// healthy channel is closed normally.
		/// </summary>
		public void Dispose()
		{
			//release connection
			if (com != null)
			{
				var channel = (System.ServiceModel.IClientChannel)com;
				if (channel.State == System.ServiceModel.CommunicationState.Faulted)
					channel.Abort();
				else
					channel.Close();
			}
		}
		#endregion AppServerProxy Members
	}
}
