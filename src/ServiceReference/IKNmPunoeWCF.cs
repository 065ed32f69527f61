/*
 * Declares the service contract behind the channel that KNmPunoe creates, with one operation per
 * forwarded call, each bound to a fixed SOAP action and reply action under the kactus namespace.
 * SessionMode.Required makes a sessionful binding mandatory, so all calls on one channel belong to
 * one session. When KNmPunoe replaces the channel, a new session begins and ProgramLogin is
 * replayed on it. Array-shaped data travels as object[], whereas the COM side passes plain object.
 */
namespace KNmPunoeBD.ServiceReference {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.ServiceModel.ServiceContractAttribute(Namespace="http://kactus", ConfigurationName="ServiceReference.IKNmPunoeWCF", SessionMode=global::System.ServiceModel.SessionMode.Required)]
    public interface IKNmPunoeWCF {
        
        /// <summary>
        /// ServiceKnownType(object[]) lets object-typed parameters and results such as Delta and
        /// OwnerData carry an object[] through serialization. The Action strings must match the
        /// service's exactly, or WCF cannot route the message to the operation.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPunoeWCF/AS_ApplyUpdates", ReplyAction="http://kactus/IKNmPunoeWCF/AS_ApplyUpdatesResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
        
        /// <summary>
        /// Params is ref object[] here but ref object on the COM side, which is why KNmPunoe wraps
        /// a scalar into a one-element array before calling.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPunoeWCF/AS_GetRecords", ReplyAction="http://kactus/IKNmPunoeWCF/AS_GetRecordsResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);
        
        /// <summary>
        /// Data is object[], so KNmPunoe substitutes {""} for DBNull before calling.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPunoeWCF/AS_DataRequest", ReplyAction="http://kactus/IKNmPunoeWCF/AS_DataRequestResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);
        
        /// <summary>
        /// Unlike its neighbours, this operation declares no known type for its object result.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPunoeWCF/AS_GetProviderNames", ReplyAction="http://kactus/IKNmPunoeWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPunoeWCF/AS_GetParams", ReplyAction="http://kactus/IKNmPunoeWCF/AS_GetParamsResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPunoeWCF/AS_RowRequest", ReplyAction="http://kactus/IKNmPunoeWCF/AS_RowRequestResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
        
        /// <summary>
        /// Returns nothing; any results come back only through the ref parameters Params and
        /// OwnerData.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPunoeWCF/AS_Execute", ReplyAction="http://kactus/IKNmPunoeWCF/AS_ExecuteResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
        
        /// <summary>
        /// KNmPunoe reads the int result only when replaying a login, where 1 is treated as a
        /// failed login.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPunoeWCF/ProgramLogin", ReplyAction="http://kactus/IKNmPunoeWCF/ProgramLoginResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPunoeWCF/Generic", ReplyAction="http://kactus/IKNmPunoeWCF/GenericResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);
        
        /// <summary>
        /// Has no object parameters or results, so no known type is declared.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPunoeWCF/BuscarFechaServidor", ReplyAction="http://kactus/IKNmPunoeWCF/BuscarFechaServidorResponse")]
        System.DateTime BuscarFechaServidor();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPunoeWCF/ActualizarSalidas", ReplyAction="http://kactus/IKNmPunoeWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPunoeWCF/BuscarPathProgramaArreglo", ReplyAction="http://kactus/IKNmPunoeWCF/BuscarPathProgramaArregloResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPunoeWCF/GenerarRMT", ReplyAction="http://kactus/IKNmPunoeWCF/GenerarRMTResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPunoeWCF/AsignaEmpresa", ReplyAction="http://kactus/IKNmPunoeWCF/AsignaEmpresaResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);
        
        /// <summary>
        /// Besides the int result, this operation returns an error text in pStError; a fault raised
        /// by the service arrives as a FaultException instead.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmPunoeWCF/EjecutarSQL", ReplyAction="http://kactus/IKNmPunoeWCF/EjecutarSQLResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
