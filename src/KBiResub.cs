/*
 * Exposes a remote WCF service to COM clients. KBiResub implements the COM interface IKBiResub and
 * Midas.IAppServer by forwarding each call to a session channel of type IKBiResubWCF, and it turns
 * that channel's exceptions into COMException. Set_Appserver must run before any other call,
 * because it builds the channel held in com; ProgramLogin then logs in and keeps its input in
 * g_data_in. On a CommunicationException, AS_GetRecords, AS_DataRequest, AS_GetProviderNames,
 * AS_GetParams and AS_RowRequest call InicializaServer and then retry the call once.
 * InicializaServer rebuilds the channel from the saved server and service and replays the saved
 * login. The other methods report the same failure as a COMException, and AS_ApplyUpdates
 * reconnects without retrying.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace KBiResubBD
{
    /// <summary>
    /// COM contract with its own fixed Guid. Array parameters are typed object because they arrive
    /// as COM variants, and the implementation casts them to object[] before passing them to the
    /// WCF contract.
    /// </summary>
    [ComVisible(true)]
    [Guid("D76ABFFD-F060-4068-ABDA-008EFC30C9CB")]
    public interface IKBiResub
    {
        void Set_Appserver(string servidor, string servicio);

        /// <summary>
        /// Returns the server's login code. InicializaServer treats any value other than 0 as a
        /// failed login.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);

        int Generic(object pDataIN, out object pDataOUT);

        System.DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua,
            out object pDataOUT);

        int GenerarRMT(object pDataIN);

        void AsignaEmpresa(object pDataIN);

        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }

    /// <summary>
    /// AutoDual exposes every public member of the class to COM under this ProgId, including the
    /// Midas.IAppServer AS_ methods. Each instance owns one channel and one saved login.
    /// </summary>
    [ComVisible(true)]
    [ProgId("KBiResubBD.KBiResub")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("FD7D85E6-AD75-43D9-99EC-1900BCD39D52")]
    public class KBiResub : IKBiResub
        , Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Text put after the exception type name in COMException messages for timeouts, and for
        /// communication failures in the non-AS methods.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Server and service from the last Set_Appserver call, kept so that InicializaServer can
        /// rebuild the channel without the caller.
        /// </summary>
        private string g_servidor;
        private string g_servicio;
        /// <summary>
        /// The WCF session channel, which is null until Set_Appserver runs. Any forwarding call
        /// made before then hits a NullReferenceException, and the catch-all turns it into a
        /// COMException.
        /// </summary>
        private ServiceReference.IKBiResubWCF com;
        /// <summary>
        /// Input of the last ProgramLogin call, which InicializaServer replays. g_data_out and
        /// g_Txterror only receive the outputs of that replay.
        /// </summary>
        object g_data_in;
        object g_data_out;
        string g_Txterror;


        /// <summary>
        /// Forwards a delta to the server, with ErrorCount and OwnerData coming back from the
        /// channel. A null result is replaced by DBNull.Value, so the COM caller never receives a
        /// null reference from here.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors,
            out int ErrorCount, ref object OwnerData)
        {
            try
            {
                var result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors,
             out ErrorCount,
            ref OwnerData);
                if (result == null)
                    return DBNull.Value;
                else
                    return result;
            }
            catch (FaultException e)
            {
                // A service fault keeps only its message, with no type name, so the COM caller
                // sees the server's text as is.
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // On a lost connection this reconnects and logs in again, but does not retry: the
                // server may have applied the delta already, so the failure goes to the caller. A
                // CommunicationException from the reconnect reaches the COM caller unwrapped.
                this.InicializaServer();
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (TimeoutException e)
            {
                // Timeouts report the type name, two spaces and the inactivity text; the original
                // timeout message is dropped.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                // Any other failure keeps the type name and the message, joined with no separator.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Before calling, this puts the COM arguments into the shapes the contract needs:
        /// CommandText is never sent as null, and Params is always sent as an object[].
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options,
           string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
                CommandText = "";
            // DBNull becomes an empty string, which the next step wraps, so a DBNull Params is
            // sent as a one-element array holding "".
            if (Params is DBNull)
            {
                Params = "";
            }

            object[] paramsObject;
            // An array passes through as is, and any other single value is wrapped. For example,
            // Params = 7 is sent as new object[] { 7 }.
            if (Params is object[])
            {
                paramsObject = (object[])Params;
            }
            else
            {
                paramsObject = new object[1];
                paramsObject[0] = Params;
            }
            try
            {
                var result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options,
              CommandText, ref paramsObject, ref OwnerData);

                // Params is cleared after the call, so whatever the server wrote back into
                // paramsObject never reaches the COM caller.
                Params = "";
                return result;
            }
            catch (FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // Reconnects, logs in again and repeats the call once with the same arguments. The
                // retry sits outside the try, so a second failure reaches the caller as thrown,
                // without the COMException wrapping used below.
                this.InicializaServer();
                var result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options,
               CommandText, ref paramsObject, ref OwnerData);
                Params = "";
                return result;
            }
            catch (TimeoutException e)
            {
                // Unlike AS_ApplyUpdates, this joins the type name and the inactivity text with no
                // spaces.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + this.Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Data is cast before the try, so a value that is neither DBNull nor an object[] throws
        /// InvalidCastException straight to the caller instead of a COMException. A null Data
        /// passes the cast and is sent as a null array.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {

             object[]   vObjData;
            if (!(Data is DBNull))
                vObjData = (object[])Data;
            else
            {
                // DBNull is sent as a one-element array holding an empty string, the same shape
                // AS_GetRecords uses.
                vObjData = new object[1];
                vObjData[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, vObjData);
            }
            catch (FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }

            catch (CommunicationException e)
            {
                // Same single reconnect and retry as AS_GetRecords, and the retry is likewise
                // unguarded.
                this.InicializaServer();
                return com.AS_DataRequest(ProviderName, vObjData);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Takes no arguments, so the retry after reconnecting simply repeats the call.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException fexp)
            {
                throw new System.Runtime.InteropServices.COMException(fexp.Message);
            }
            catch (CommunicationException cexp)
            {
                this.InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException fexp)
            {
                throw new System.Runtime.InteropServices.COMException(fexp.Message);
            }
            catch (CommunicationException cexp)
            {
                // After reconnecting, OwnerData is passed by reference again, so when the retry
                // succeeds its final value comes from that second call.
                this.InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Row goes to the channel as given, without the DBNull or array handling done in
        /// AS_GetRecords and AS_DataRequest.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException fexp)
            {
                throw new System.Runtime.InteropServices.COMException(fexp.Message);
            }
            catch (CommunicationException cexp)
            {
                this.InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }

            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Neither reconnects nor retries. A communication failure becomes a COMException with the
        /// original message, and the channel stays as it is until another AS_ method or
        /// Set_Appserver rebuilds it.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException fexp)
            {
                throw new System.Runtime.InteropServices.COMException(fexp.Message);
            }
            catch (CommunicationException cexp)
            {
                throw new System.Runtime.InteropServices.COMException(cexp.Message);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the channel from g_servidor and g_servicio, then replays the last login with
        /// g_data_in. If ProgramLogin has never run, g_data_in is null and the login is sent a null
        /// array. A login code other than 0 is raised as a COMException carrying the error text
        /// from the login.
        /// </summary>
        private void InicializaServer()
        {
            this.Set_Appserver(g_servidor, g_servicio);
            var v = ProgramLogin(g_data_in, out g_data_out, out g_Txterror);
            if (v != 0)
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
        }
        #region "Metodos de  Data APp"

        /// <summary>
        /// Stores server and service before building the channel, so a later InicializaServer
        /// reuses these values even if building the channel below throws.
        /// </summary>
        public void Set_Appserver(string servidor, string servicio)
        {
            g_servidor = servidor;
            g_servicio = servicio;
            // Each call aborts the previous channel, if any, and builds a new one. The contract
            // requires a session, so server-side session state starts again after this.
            if (com != null)
                ((IClientChannel)com).Abort();
            // The wrapper's Channel becomes the channel that this instance forwards to. It is cast
            // to IClientChannel elsewhere, so it must implement that interface.
            com = new KactusDiscovery.ServiceWrapper<ServiceReference.IKBiResubWCF>(servidor, servicio).Channel;

        }

        private void OnChannelFaulted(System.Object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A faulted channel is aborted because closing it would throw, and any other state is
        /// closed normally. com keeps the closed channel, so a later call fails until Set_Appserver
        /// builds a new one.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }

        #endregion
        #region " Login"
        /// <summary>
        /// Saves p_data_in first, even if the cast or the call then fails, because InicializaServer
        /// replays exactly this value. A non-array input throws InvalidCastException inside the try
        /// and is reported by the catch-all below.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] objData = (object[])p_data_in;
                object[] objData_out;
                var r = com.ProgramLogin(objData, out objData_out, out p_txtError);
                p_data_out = objData_out;
                return r;
            }
            catch (FaultException e)
            {
                System.Runtime.InteropServices.COMException _Compe = new
                    System.Runtime.InteropServices.COMException(e.Message);
                throw _Compe;
            }
            catch (CommunicationException e)
            {
                // Whatever the channel state, a communication failure here becomes a COMException
                // with the original message. No reconnect is tried here, and InicializaServer
                // itself calls this method.
                if (((IClientChannel)this.com).State != System.ServiceModel.CommunicationState.Opened)
                {
                    throw new System.Runtime.InteropServices.COMException(e.Message);
                }
                else
                {
                    System.Runtime.InteropServices.COMException _Compe = new
                    System.Runtime.InteropServices.COMException(e.Message);
                    throw _Compe;
                }
            }
            catch (TimeoutException e)
            {
                // A timeout during login returns -1 with the timeout text in p_txtError and 0 in
                // p_data_out, so InicializaServer reports it as a failed login.
                p_data_out = 0;
                p_txtError = e.Message;
                return -1;
            }
            catch (Exception ex)
            {
                // This catch-all keeps only the message, without the type name that most other
                // methods put in front.
                System.Runtime.InteropServices.COMException _Compe =
                    new System.Runtime.InteropServices.COMException(ex.Message);
                throw _Compe;
            }
        }
        #endregion

        #region "Funciones Activas"

        /// <summary>
        /// A DBNull input is sent as a one-element array holding an empty string. Any other value
        /// is cast before the try, so a non-array fails with an unwrapped InvalidCastException. The
        /// integer result and pDataOUT come straight from the server.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] objData;
            if (pDataIN is DBNull)
            {
                objData = new object[1];
                objData[0] = "";
            }
            else
                objData = (object[])pDataIN;

            try
            {
                object[] objData_out;
                var r = com.Generic(objData,out objData_out);
                pDataOUT = objData_out;
                return r;
            }
            catch (FaultException e)
            {
                System.Runtime.InteropServices.COMException _Compe =
                    new System.Runtime.InteropServices.COMException(e.Message);
                throw _Compe;
            }
            catch (CommunicationException e)
            {

                // From here on, methods do not reconnect: a communication failure is reported like
                // a timeout, as the type name plus the inactivity text, and the channel is left as
                // is. Generic joins them with no space, and the methods below use two spaces.
                System.Runtime.InteropServices.COMException _Compe =
                new System.Runtime.InteropServices.COMException(e.GetType().FullName + this.Message);
                throw _Compe;
            }
            catch (TimeoutException e)
            {
                System.Runtime.InteropServices.COMException _Compe =
                    new System.Runtime.InteropServices.COMException(e.GetType().FullName + this.Message);
                throw _Compe;
            }
            catch (Exception ex)
            {
                System.Runtime.InteropServices.COMException _Compe =
                    new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
                throw _Compe;
            }

        }
        /// <summary>
        /// Returns the server's DateTime as the channel delivers it, with no conversion on this
        /// side.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try { return com.BuscarFechaServidor(); }
            catch (FaultException e)
            {
                System.Runtime.InteropServices.COMException _Compe =
                    new System.Runtime.InteropServices.COMException(e.Message);
                throw _Compe;
            }
            catch (CommunicationException e)
            {
                System.Runtime.InteropServices.COMException _Compe =
                   new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + this.Message);
                throw _Compe;
            }
            catch (TimeoutException e)
            {
                System.Runtime.InteropServices.COMException _Compe =
                   new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + this.Message);
                throw _Compe;
            }
            catch (Exception ex)
            {
                System.Runtime.InteropServices.COMException _Compe =
                    new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
                throw _Compe;
            }
        }
        public void ActualizarSalidas(string pStCodProg)
        {
            // Sends the program code as a string. Nothing comes back except a possible
            // COMException.
            try { com.ActualizarSalidas(pStCodProg); }
            catch (FaultException e)
            {
                System.Runtime.InteropServices.COMException _Compe =
                    new System.Runtime.InteropServices.COMException(e.Message);
                throw _Compe;
            }
            catch (CommunicationException e)
            {
                System.Runtime.InteropServices.COMException _Compe =
                   new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + this.Message);
                throw _Compe;

            }
            catch (TimeoutException e)
            {
                System.Runtime.InteropServices.COMException _Compe =
                   new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + this.Message);
                throw _Compe;
            }
            catch (Exception ex)
            {
                System.Runtime.InteropServices.COMException _Compe =
                    new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
                throw _Compe;

            }
        }
        /// <summary>
        /// The cast of pArrPrograma sits inside the try, so unlike in Generic, a non-array input is
        /// reported as a COMException naming InvalidCastException. pDataOUT is assigned only when
        /// the call succeeds.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua,
            string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] objData = (object[])pArrPrograma;
                object[] objData_out ;
                com.BuscarPathProgramaArreglo(objData, pStParams, pStTipUsua, pStCodUsua, out objData_out);
                pDataOUT = objData_out;
            }

            catch (FaultException e)
            {
                System.Runtime.InteropServices.COMException _Compe =
                    new System.Runtime.InteropServices.COMException(e.Message);
                throw _Compe;

            }
            catch (CommunicationException e)
            {
                System.Runtime.InteropServices.COMException _Compe =
                  new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + this.Message);
                throw _Compe;

            }
            catch (TimeoutException e)
            {
                System.Runtime.InteropServices.COMException _Compe =
                      new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + this.Message);
                throw _Compe;
            }
            catch (Exception ex)
            {
                System.Runtime.InteropServices.COMException _Compe =
                      new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
                throw _Compe;

            }
        }

        /// <summary>
        /// Returns the server's integer result unchanged. The input cast is guarded as in
        /// BuscarPathProgramaArreglo.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] objData = (object[])pDataIN;
                return com.GenerarRMT(objData);
            }
            catch (FaultException e)
            {
                System.Runtime.InteropServices.COMException _Compe =
                    new System.Runtime.InteropServices.COMException(e.Message);
                throw _Compe;
            }
            catch (CommunicationException e)
            {
                System.Runtime.InteropServices.COMException _Compe =
                 new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + this.Message);
                throw _Compe;
            }
            catch (TimeoutException e)
            {
                System.Runtime.InteropServices.COMException _Compe =
                    new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + this.Message);
                throw _Compe;
            }
            catch (Exception ex)
            {
                System.Runtime.InteropServices.COMException _Compe =
                    new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
                throw _Compe;
            }
        }
        /// <summary>
        /// Sends the array and returns nothing. Failures are mapped to COMException in the same
        /// four ways as in the methods above.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] objData = (object[])pDataIN;
                com.AsignaEmpresa(objData);
            }
            catch (FaultException e)
            {
                System.Runtime.InteropServices.COMException _Compe =
                    new System.Runtime.InteropServices.COMException(e.Message);
                throw _Compe;
            }
            catch (CommunicationException e)
            {
                System.Runtime.InteropServices.COMException _Compe =
                  new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + this.Message);
                throw _Compe;
            }
            catch (TimeoutException e)
            {
                System.Runtime.InteropServices.COMException _Compe =
                   new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + this.Message);
                throw _Compe;
            }
            catch (Exception ex)
            {
                System.Runtime.InteropServices.COMException _Compe =
                    new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
                throw _Compe;
            }
        }
        /// <summary>
        /// The return code, pStError and pDataOUT all carry what the server set. Only faults,
        /// transport errors, timeouts and local exceptions become COMExceptions, so an error the
        /// server reports through the return code or pStError comes back as a normal return.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] objData = (object[])pDataIN;
                object[] objData_out;
                var r = com.EjecutarSQL(objData, out objData_out, out pStError);
                pDataOUT = objData_out;
                return r;
            }
            catch (FaultException e)
            {
                System.Runtime.InteropServices.COMException _Compe =
                    new System.Runtime.InteropServices.COMException(e.Message);
                throw _Compe;
            }
            catch (CommunicationException e)
            {
                System.Runtime.InteropServices.COMException _Compe =
                    new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + this.Message);
                throw _Compe;
            }
            catch (TimeoutException e)
            {
                System.Runtime.InteropServices.COMException _Compe =
                   new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + this.Message);
                throw _Compe;
            }
            catch (Exception ex)
            {
                System.Runtime.InteropServices.COMException _Compe =
                    new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
                throw _Compe;
            }
        }
        #endregion
    }
}
