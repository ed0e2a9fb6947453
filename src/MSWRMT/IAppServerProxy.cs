/*
 * COM contract for the login, generic request, server date and utility calls that AppServerProxy
 * forwards to the service; Set_Appserver must be called before the other methods.
 */
using System;
using System.Runtime.InteropServices;
using Midas;

namespace AppServerComBridge
{
	[ComVisible(true), Guid("A37DC8C2-0FAE-4B51-95FB-138727AF7DC7")]
	public interface IAppServerProxy
	{   void Set_Appserver(string servidor, string puerto);
		/// <summary>
		/// Returns 1 on communication failure or timeout, with the reason in p_txtError.
		/// </summary>
		Int32 ProgramLogin(Object p_data_in, out Object p_data_out, out String p_txtError);
		Int32 Generic(Object pDataIN, out Object pDataOUT);
		DateTime BuscarFechaServidor();
		void ActualizarSalidas(string pStCodProg);
		void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
		Int32 GenerarRMT(Object pDataIN);
		void AsignaEmpresa(Object pDataIN);
		Int32 EjecutarSQL(Object pDataIN, out Object pDataOUT, out string pStError);
	}
}
