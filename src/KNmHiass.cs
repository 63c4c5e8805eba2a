/*
 * Exposes a COM object that forwards a client's data-provider calls (the Midas.IAppServer members)
 * and a set of application calls to a remote WCF service through the channel held in com.
 * Set_Appserver must run first to build that channel. ProgramLogin records its input so that
 * InicializaServer can later rebuild the channel and log in again. Each forwarding method turns
 * failures into COMException for the COM caller. On a CommunicationException or TimeoutException,
 * some methods reconnect once and repeat the call, while others report the failure with the
 * inactivity Message text.
 */
using System.Runtime.InteropServices;
using System;
using System.ServiceModel;
using KactusDiscovery;
using RemoteDataBridge.ServiceReference;


namespace RemoteDataBridge
{
    /// <summary>
    /// The fixed GUID is the identity COM clients bind this interface to, so changing it breaks
    /// clients already built against it.
    /// </summary>
    [Guid("F27A8C07-38F2-4545-9A0F-154DF17F7714")]
    [ComVisible(true)]
    public interface IKNmHiass
    {
        /// <summary>
        /// Must be called before any other member, because it creates the channel every forwarding
        /// call uses.
        /// </summary>
        [ComVisible(true)]
        void Set_Appserver(string host, string port);

        [ComVisible(true)]
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);

        [ComVisible(true)]
        int Generic(object pDataIN, out object pDataOUT);

        [ComVisible(true)]
        DateTime BuscarFechaServidor();

        [ComVisible(true)]
        void ActualizarSalidas(string pStCodProg);

        [ComVisible(true)]
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);

        [ComVisible(true)]
        int GenerarRMT(object pDataIN);

        [ComVisible(true)]
        void AsignaEmpresa(object pDataIN);

        [ComVisible(true)]
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }

    /// <summary>
    /// AutoDual publishes a dual class interface over all public members, including the IAppServer
    /// ones, and the ProgId lets late-bound clients create the object by name.
    /// </summary>
    [Guid("B4473B4B-48B1-40E5-8B67-A2BA3A925DBD")]
    [ProgId("RemoteDataBridge.KNmHiass")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class KNmHiass : Midas.IAppServer, IDisposable, IKNmHiass
    {

        /// <summary>
        /// The WCF channel that every call goes through; it stays null until Set_Appserver runs and
        /// is replaced on each reconnect.
        /// </summary>
        IKNmHiassWCF com;
        /// <summary>
        /// Shown to the COM caller in place of the exception text for timeouts and, in most
        /// methods, for communication failures; it tells the user to log in again.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// The raw input of the last ProgramLogin call, which InicializaServer replays after
        /// rebuilding the channel.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// These two only receive the outputs of the replayed login inside InicializaServer.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Kept so InicializaServer can rebuild the channel without the caller supplying the
        /// address again.
        /// </summary>
        private string g_host;
        private string g_port;


        #region IAppServer Members


        /// <summary>
        /// Forwards the update delta. A null result is replaced with DBNull.Value, which COM
        /// interop marshals as VT_NULL rather than the VT_EMPTY a null reference gives.
        /// FaultException derives from CommunicationException, so it must be caught first to be
        /// reported as a service error rather than trigger a reconnect.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                var result = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (result == null)
                    return DBNull.Value;

                return result;
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                // Reconnect, log in again, then repeat the call once. Anything thrown by
                // InicializaServer or by the repeated call leaves this method unwrapped, because
                // sibling catch clauses don't cover code inside a catch block.
                InicializaServer();
                var lResult = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (lResult == null)
                    return DBNull.Value;
                return lResult;
            }
            catch (TimeoutException exc)
            {
                // TimeoutException is not a CommunicationException, so it needs its own clause; it
                // gets the same single reconnect and retry.
                InicializaServer();
                var lResult = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (lResult == null)
                    return DBNull.Value;
                return lResult;
            }
            catch (Exception exc)
            {
                // Any other error becomes a COMException whose text is the full type name followed
                // directly by the message. This includes a NullReferenceException raised when
                // Set_Appserver has not run.
                throw new COMException(exc.GetType().FullName + exc.Message);
            }

        }

        /// <summary>
        /// Normalises COM inputs before the call, because the service expects a string command and
        /// an object array of parameters.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null) CommandText = "";

            // An array Params passes through as is; any other value is wrapped in a one-element
            // array. So DBNull becomes { "" }, a scalar 5 becomes { 5 }, and null becomes { null
            // }.
            if (Params is DBNull) Params = "";

            object[] lParams;

            if (Params is object[] && !(Params is DBNull))
                lParams = (object[])Params;
            else
            {
                lParams = new object[1];
                lParams[0] = Params;
            }

            try
            {
                var result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref lParams,
                    ref OwnerData);

                // On success the caller's Params is reset to "", so whatever the service writes
                // back into lParams is not returned to the COM client.
                Params = "";

                return result;
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                // Same single reconnect-and-retry as AS_ApplyUpdates, reusing the already prepared
                // lParams.
                InicializaServer();
                var lResult = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref lParams,
                    ref OwnerData);
                Params = "";
                return lResult;
            }
            catch (TimeoutException exc)
            {
                InicializaServer();
                var lResult = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref lParams,
                    ref OwnerData);
                Params = "";
                return lResult;
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + exc.Message);
            }

        }

        /// <summary>
        /// Data is cast to object[] outside the try, so a value that is neither an array nor DBNull
        /// escapes as InvalidCastException rather than COMException. DBNull is sent as { "" }.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] lParams;

            if (!(Data is DBNull))
                lParams = (object[])Data;
            else
            {
                lParams = new object[1];
                lParams[0] = "";
            }

            try
            {
                return this.com.AS_DataRequest(ProviderName, lParams);
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                // Only a communication failure gets a reconnect and retry here; a timeout goes
                // back to the caller with the inactivity Message.
                InicializaServer();
                return this.com.AS_DataRequest(ProviderName, lParams);
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + exc.Message);
            }

        }

        /// <summary>
        /// Follows the AS_DataRequest pattern: one retry after reconnecting on a communication
        /// failure, none on timeout.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return this.com.AS_GetProviderNames();
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                InicializaServer();
                return this.com.AS_GetProviderNames();
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + exc.Message);
            }

        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                // OwnerData is passed by reference, so whatever the proxy assigns to it is written
                // back to the COM caller.
                return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                InicializaServer();
                return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + exc.Message);
            }

        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                InicializaServer();
                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + exc.Message);
            }

        }

        /// <summary>
        /// The only IAppServer member that never retries. A communication failure is reported with
        /// just its own message, so an interrupted Execute is not repeated automatically.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                this.com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + exc.Message);
            }

        }

        #endregion

        // CONSULTAS Y PROCESOS GENERALES

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            // The raw input is saved before the cast, so InicializaServer can replay this login
            // later even if this attempt fails. The integer result comes from the service, and
            // InicializaServer treats 1 as a failed login.
            try
            {
                g_data_in = p_data_in;

                var lDataIn = (object[])p_data_in;

                var lDataOut = new object[0];

                var lValor = this.com.ProgramLogin(lDataIn, out lDataOut, out p_txtError);
                p_data_out = lDataOut;

                return lValor;
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                // Connection failures don't throw: the caller gets 0, a boxed 0 as p_data_out and
                // the exception message in p_txtError. Because InicializaServer only throws on 1,
                // a re-login that fails this way lets the retry go ahead on the new channel.
                p_data_out = 0;
                p_txtError = exc.Message;
                return 0;
            }
            catch (TimeoutException exc)
            {
                p_data_out = 0;
                p_txtError = exc.Message;
                return 0;
            }
            catch (Exception exc)
            {
                throw new COMException(exc.Message);
            }
        }

        /// <summary>
        /// DBNull input is sent as { "" }. Any other value is cast to object[] before the try, so a
        /// wrong type escapes as InvalidCastException.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] lParams;

            if (pDataIN is DBNull)
            {
                lParams = new object[1];
                lParams[0] = "";
            }
            else
                lParams = (object[])pDataIN;

            try
            {
                var lDataOut = new object[0];

                var result = this.com.Generic(lParams, out lDataOut);

                pDataOUT = lDataOut;

                return result;
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                // Generic never reconnects. Both communication and timeout failures produce the
                // type name run straight into the inactivity Message.
                throw new COMException(exc.GetType().FullName + Message);
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + exc.Message);
            }

        }

        /// <summary>
        /// From here on, error texts put two spaces between the type name and the message. None of
        /// these methods reconnects, and both communication and timeout failures surface as the
        /// inactivity Message.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return this.com.BuscarFechaServidor();
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + exc.Message);
            }

        }

        public void ActualizarSalidas(string pStCodProg)
        {

            try
            {
                this.com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + exc.Message);
            }

        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast is inside the try, so a non-array argument becomes a COMException
                // naming System.InvalidCastException.
                var lPrograma = (object[])pArrPrograma;

                var lDataOut = new object[0];

                this.com.BuscarPathProgramaArreglo(lPrograma, pStParams, pStTipUsua, pStCodUsua, out lDataOut);

                pDataOUT = lDataOut;

            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + exc.Message);
            }

        }

        /// <summary>
        /// Casts the input and forwards it, returning the service's integer unchanged, with no
        /// retry.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                var lParams = (object[])pDataIN;

                return this.com.GenerarRMT(lParams);
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + exc.Message);
            }

        }

        /// <summary>
        /// Same cast-and-forward pattern as GenerarRMT, with no result.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                var lParams = (object[])pDataIN;

                this.com.AsignaEmpresa(lParams);
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + exc.Message);
            }

        }

        /// <summary>
        /// Retries once after reconnecting on both communication and timeout failures, like
        /// AS_ApplyUpdates. The out parameters are assigned again from the repeated call, because
        /// every path that returns must assign them.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                var lParams = (object[])pDataIN;

                var lDataOut = new object[0];

                var result = this.com.EjecutarSQL(lParams, out lDataOut, out pStError);

                pDataOUT = lDataOut;

                return result;
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                InicializaServer();
                // The input is cast afresh because the try block's locals are out of scope in the
                // catch.
                var lParams = (object[])pDataIN;

                var lDataOut = new object[0];

                var result = this.com.EjecutarSQL(lParams, out lDataOut, out pStError);

                pDataOUT = lDataOut;

                return result;
            }
            catch (TimeoutException exc)
            {
                InicializaServer();
                var lParams = (object[])pDataIN;

                var lDataOut = new object[0];

                var result = this.com.EjecutarSQL(lParams, out lDataOut, out pStError);

                pDataOUT = lDataOut;

                return result;
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + exc.Message);
            }

        }

        #region Methods

        /// <summary>
        /// Leaves com null; COM clients must call Set_Appserver before any forwarding method.
        /// </summary>
        public KNmHiass()
        {
        }

        /// <summary>
        /// Rebuilds the channel from the stored host and port, then replays the last login input. A
        /// result of 1 becomes a COMException carrying the service's error text. If ProgramLogin
        /// was never called, g_data_in is null and null login data is sent.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new COMException(g_Txterror);
        }

        /// <summary>
        /// Stores host and port for later reconnects and replaces com with the channel
        /// ServiceWrapper builds for that address.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;

            // Each call aborts the previous channel, which may have faulted, before replacing it.
            if (this.com != null)
                ((IClientChannel)this.com).Abort();
            this.com = new ServiceWrapper<IKNmHiassWCF>(host, port).Channel;
        }


        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A faulted WCF channel can't be closed normally, because Close would throw, so it is
        /// aborted; any other state gets a normal Close.
        /// </summary>
        public void Dispose()
        {
            if (this.com != null)
            {
                if (((IClientChannel)this.com).State == CommunicationState.Faulted)
                    ((IClientChannel)this.com).Abort();
                else
                    ((IClientChannel)this.com).Close();
            }
        }

        #endregion


    }


}
