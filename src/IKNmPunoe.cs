/*
 * Declares the COM-visible contract that KNmPunoe exposes, with a fixed GUID that COM clients bind
 * to. Parameters typed object carry COM variants, which the implementation casts to object[]
 * before it calls the service.
 */
using System;
using System.Runtime.InteropServices;

namespace KNmPunoeBD
{
    [ComVisible(true)]
    [Guid("C4DAC96B-D855-4645-AA8C-2DF8DBEA954C")]
    public interface IKNmPunoe
    {
        void Set_Appserver(string host, string port);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams,
            string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
