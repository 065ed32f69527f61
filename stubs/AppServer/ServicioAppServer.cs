// Stand-in for the application server: the service of one session. Tables live in memory and are
// shared by all sessions; every other answer is computed from what the call received.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using KNmPunoeBD.ServiceReference;

namespace AppServer
{
    public class ServicioAppServer : IKNmPunoeWCF
    {
        static readonly ConcurrentDictionary<string, List<object>> tablas =
            new ConcurrentDictionary<string, List<object>>();

        string usuario = "";
        string empresa = "";

        /// <summary>
        /// What a call received, followed by the session's user and company.
        /// </summary>
        object[] Eco(params object[] recibido)
        {
            return recibido.Concat(new object[] { usuario, empresa }).ToArray();
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            List<object> tabla = tablas.GetOrAdd(ProviderName, _ => new List<object>());
            lock (tabla) tabla.AddRange((object[])Delta);
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            if (!tablas.TryGetValue(ProviderName, out List<object> tabla))
                throw new FaultException("No existe el proveedor " + ProviderName);
            object[] filas;
            lock (tabla) filas = (Count < 0 ? tabla : tabla.Take(Count)).ToArray();
            RecsOut = filas.Length;
            return filas;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Eco(ProviderName, Data);
        }

        public object AS_GetProviderNames()
        {
            return string.Join(",", tablas.Keys.OrderBy(nombre => nombre));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Eco(ProviderName);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return Eco(ProviderName, Row, RequestType);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
        }

        /// <summary>
        /// pDataIN[0] is the user; a missing or empty one is refused with code 1.
        /// </summary>
        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string usuarioRecibido = pDataIN != null && pDataIN.Length > 0 ? Convert.ToString(pDataIN[0]) : "";
            if (string.IsNullOrEmpty(usuarioRecibido))
            {
                pDataOUT = null;
                pStError = "Usuario no indicado";
                return 1;
            }
            usuario = usuarioRecibido;
            pDataOUT = new object[] { usuario };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = Eco(pDataIN);
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = Eco(pArrPrograma, pStParams, pStTipUsua, pStCodUsua);
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            empresa = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = Eco(pDataIN);
            pStError = "";
            return pDataIN.Length;
        }
    }
}
