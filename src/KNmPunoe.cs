/*
 * Connects COM clients to a remote WCF service. KNmPunoe implements the COM interface and the
 * Midas IAppServer methods by forwarding each call through one shared channel field, com, and
 * turning WCF exceptions into COMException. Set_Appserver must run before any other call, because
 * it creates com and stores the host and port; before that, the null channel surfaces as a
 * COMException from the generic catch. ProgramLogin saves its input so that InicializaServer can
 * rebuild the channel and log in again after a communication error. Some methods retry once after
 * that reconnect, while others report the error straight away.
 */
using System;
using System.Runtime.InteropServices;
using KactusDiscovery;
using System.ServiceModel;

namespace KNmPunoeBD
{
	[ComVisible(true)]
	[Guid("CE1A292F-FD91-4ABC-829E-072FEBE2383B")]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ProgId("KNmPunoeBD.KNmPunoe")]
	public class KNmPunoe : IKNmPunoe, Midas.IAppServer, IDisposable
	{
        /// <summary>
        /// Text appended to the exception type name when a timeout, or in several methods a
        /// communication error, is reported. For example, a timeout in AS_DataRequest yields
        /// "System.TimeoutException" followed directly by this text with no separator, while the
        /// methods from BuscarFechaServidor onward insert two spaces.
        /// </summary>
        string MensajeInactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Channel created by Set_Appserver and replaced on each reconnect. Every forwarding method
        /// reads it at call time, so a retry after InicializaServer goes through the new channel.
        /// </summary>
        KNmPunoeBD.ServiceReference.IKNmPunoeWCF com;
		/// <summary>
		/// Login input saved by ProgramLogin and replayed by InicializaServer. Every ProgramLogin
		/// call overwrites it, including calls that then fail.
		/// </summary>
		private Object g_data_in;
		/// <summary>
		/// Receive the output and error text of the replayed login. Only g_Txterror is read, to
		/// build the exception when the replay returns 1.
		/// </summary>
		private Object g_data_out;
		private string g_Txterror;

		/// <summary>
		/// Endpoint kept by Set_Appserver so that InicializaServer can rebuild the channel to the
		/// same server.
		/// </summary>
		private string g_host;
		private string g_port;

		/// <summary>
		/// Retries once after a reconnect on a communication error. A timeout is reported, not
		/// retried, since the server may already have applied the delta. A failure during the retry
		/// is not caught by this try, so it reaches the caller as the raw WCF exception rather than
		/// a COMException.
		/// </summary>
		public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
		{   
            try
            {
                object temp;

                temp = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, which COM interop marshals as a null
                // variant rather than an empty one.
                if (temp == null) return DBNull.Value;
                return temp;
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException and is caught first. An error
                // reported by the service therefore becomes a COMException and never triggers a
                // reconnect.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Rebuilds the channel and logs in again, then runs the update a second time,
                // which reassigns ErrorCount and OwnerData.
                InicializaServer();

                object temp;
                temp = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (temp == null) return DBNull.Value;
                return temp;
            }
            catch (TimeoutException ex)
            {      
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
		}

        /// <summary>
        /// Normalises the COM arguments into the object[] that the contract expects, then calls the
        /// service and retries once after a reconnect on a communication error or a timeout.
        /// </summary>
        public object AS_GetRecords(
            string ProviderName,
            int Count,
            out int RecsOut,
            int Options,
            string CommandText,
            ref object Params,
            ref object OwnerData)
        {
            object[] _CorParams;

            // The contract needs a non-null string and an object[]. A DBNull Params becomes "" and
            // is then wrapped, giving {""}; a scalar 5 gives {5}, a null Params gives {null}, and
            // an existing array is passed unchanged.
            if (CommandText == null) CommandText = "";
            if (Params is DBNull) Params = "";
            if (Params is object[])
            {
                _CorParams = (object[])Params;                
            }
            else
            {
                _CorParams = new object[1] { Params };
            }


            try
            {
                object temp;
                

                // _CorParams is passed by ref, so the service may replace the array, but that
                // result is not handed back to the caller.
                temp = com.AS_GetRecords(
                    ProviderName, Count, out RecsOut, Options, CommandText,
                    ref _CorParams, ref OwnerData);

                // After a successful call, Params always comes back to the COM caller as an empty
                // string, whatever the service left in _CorParams.
                Params = "";
                return temp;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // The retry reuses the same _CorParams and OwnerData. A failure inside this catch
                // is not caught again and reaches the caller as the raw exception.
                InicializaServer();
               
                object temp;
                temp = com.AS_GetRecords(
                    ProviderName, Count, out RecsOut, Options, CommandText,
                    ref _CorParams, ref OwnerData);
            
                Params = "";
                return temp;
            }
            catch (TimeoutException)
            {
                // Unlike the other AS_ methods, this one retries after a timeout as well, so the
                // read runs again on the new channel.
                InicializaServer();
              
                object temp;
                temp = com.AS_GetRecords(
                    ProviderName, Count, out RecsOut, Options, CommandText,
                    ref _CorParams, ref OwnerData);

                Params = "";
                return temp;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
            
        }
        
        /// <summary>
        /// Forwards a data request and retries once after a reconnect on a communication error; a
        /// timeout is reported with the inactivity text.
        /// </summary>
        public object AS_DataRequest(string ProviderName, Object Data)
        {
            object[] _CorData;
            // These checks run before the try. A Data that is neither DBNull nor object[]
            // therefore throws InvalidCastException directly to the caller instead of a
            // COMException. DBNull becomes {""}, and null passes through as a null array.
            if (!(Data is DBNull)) {
                _CorData = (object[])Data;
            }
            else
            {
                _CorData = new object[1] { "" };
            }
            try
            {
                return com.AS_DataRequest(ProviderName, _CorData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                // A failure during this retry is not caught and reaches the caller unwrapped.
                return com.AS_DataRequest(ProviderName, _CorData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Follows the same recovery as AS_DataRequest, with no argument conversion because the
        /// operation takes no parameters.
        /// </summary>
        public object AS_GetProviderNames()
        {   
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// OwnerData goes to the service by ref, and on a retry the second call assigns it again.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref Object OwnerData)
        {   
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        
        /// <summary>
        /// Row is passed as is, without the DBNull or array normalisation that AS_GetRecords and
        /// AS_DataRequest apply.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref Object OwnerData)
        {  
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        
        /// <summary>
        /// Has no retry path. A communication error is reported with its own message instead of a
        /// reconnect, so the command is never sent twice.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref Object OwnerData)
        {   try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

		public int ProgramLogin(object p_data_in,out object p_data_out,out string p_txtError)
		{
            try
            {
                // Saved before the cast and the call, so InicializaServer replays this input even
                // when the login then fails.
                g_data_in = p_data_in;

                // A non-array input throws InvalidCastException here, and the last catch wraps it
                // as a COMException.
                object[] _p_data_in = (object[])p_data_in;
                object[] o;
                // The service's out parameter is typed object[], so the result passes through o
                // before it is assigned to the object out parameter.
                int retorno = com.ProgramLogin(_p_data_in, out o, out p_txtError);
                p_data_out = o;
                
                return retorno;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // A communication error or timeout does not throw. The method returns 0, sets
                // p_data_out to a boxed 0 and passes the error text out. Because InicializaServer
                // checks only for 1, a replay that fails this way raises nothing.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
		}
        
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] _pDataIN;
            // DBNull becomes {""}. Any other non-array input throws InvalidCastException from
            // here, outside the try, so it is not wrapped.
            if (pDataIN is DBNull)
            {
                _pDataIN = new object[1] { "" };
            }
            else
            {
                _pDataIN = (object[])pDataIN;
            }
            try
            {   
                object[] o;
                int retorno = com.Generic(_pDataIN, out o);
                pDataOUT = o;
                return retorno;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // There is no reconnect here: a communication error is reported with the same
                // inactivity text as a timeout.
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        
        /// <summary>
        /// Returns the DateTime that the service reports. Errors are never retried, and from here
        /// on the reported text separates the type name with two spaces.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {   
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        
        /// <summary>
        /// Has no retry path; each failure, whatever its type, is reported as a COMException.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams,
            string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast is inside the try, so a pArrPrograma that is not an object[] is
                // reported as a COMException carrying the cast error's message.
                object[] _pArrPrograma = (object[])pArrPrograma;
                object[] o;
                com.BuscarPathProgramaArreglo(_pArrPrograma, pStParams,
                    pStTipUsua, pStCodUsua, out o);
                pDataOUT = o;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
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
                // Like the other later methods, the input must hold an object[], and a wrong type
                // is wrapped as a COMException.
                object[] _pDataIN = (object[])pDataIN;
                return com.GenerarRMT(_pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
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
                // The input array is sent unchanged; communication errors are not retried.
                object[] _pDataIN = (object[])pDataIN;
                com.AsignaEmpresa(_pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] _pDataIN = (object[])pDataIN;
                object[] o;
                int retorno = com.EjecutarSQL(_pDataIN, out o, out pStError);
                pDataOUT = o;
                return retorno;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Only a communication error is retried. The input is cast again because the first
                // cast's variable exists only inside the try block.
                InicializaServer();
                object[] _pDataIN = (object[])pDataIN;
                object[] o;
                int retorno = com.EjecutarSQL(_pDataIN, out o, out pStError);
                pDataOUT = o;
                return retorno;
            }
            catch (TimeoutException ex)
            {
                // The server may already have run the statement, so it is not run again.
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

		#region Channel

        /// <summary>
        /// Rebuilds the channel and then replays the stored login. The old channel is aborted
        /// and replaced. A return value of 1 from ProgramLogin is treated as a
        /// failed login and raised with its error text.
        /// </summary>
        private void InicializaServer()
        {
            // Reuses the stored host and port; Set_Appserver writes the same values back into
            // them.
            Set_Appserver(g_host, g_port);

            // If ProgramLogin was never called, g_data_in is null, the cast yields a null array
            // and that null is what gets sent.
            if (ProgramLogin(
                g_data_in,
                out g_data_out,
                out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

		/// <summary>
		/// Always creates a new channel, even if one already exists. The previous channel is
		/// aborted, which never throws, even when it has faulted.
		/// </summary>
		public void Set_Appserver(string host, string port)
		{
            // Stored before the channel is built. If the ServiceWrapper constructor throws, com
            // still holds the old channel while g_host and g_port already hold the new values.
            g_host = host;
            g_port = port;
            ServiceWrapper<KNmPunoeBD.ServiceReference.IKNmPunoeWCF> svcWrapper =
						new ServiceWrapper<KNmPunoeBD.ServiceReference.IKNmPunoeWCF>(host, port);
			// The cast works because WCF channel proxies implement IClientChannel. Abort ends the
			// old session at once, without the closing exchange.
			if (com != null) ((IClientChannel)com).Abort();
			com = svcWrapper.Channel;
		}
		private void OnChannelFaulted(object sender, EventArgs e)
		{
		}
		#endregion
		public void Dispose()
		{
			// Close performs a graceful shutdown but throws on a faulted channel, so a faulted
			// channel is aborted instead.
			if (com != null)
			{
				if (((IClientChannel)com).State == CommunicationState.Faulted)
					((IClientChannel)com).Abort();
				else
					((IClientChannel)com).Close();
			}
		}
	}
}
