/*
 * Exposes a remote service to COM clients by forwarding each call to a WCF channel of the
 * IKSoTipvaWCF contract. COM-style arguments are turned into the object[] arrays the contract
 * expects, with DBNull mapped to a one-element array holding an empty string. Any failure is
 * rethrown as a COMException. Set_Appserver must run first to build the channel. ProgramLogin
 * stores its input so that InicializaServer can rebuild the channel, log in again and let some
 * methods retry once after a communication failure or timeout. Dispose closes the channel, or
 * aborts it if it has faulted.
 */
using KactusDiscovery;
using Midas;
using KSoTipvaBD.ServiceReference;
using System;
using System.ServiceModel;

namespace KSoTipvaBD
{
    /// <summary>
    /// COM interface with a fixed GUID, so COM clients bound to this GUID keep working only while
    /// the signatures and their order stay the same.
    /// </summary>
    [System.Runtime.InteropServices.Guid("5F504C79-1BE4-4444-B2C5-AF6AEF3530B2")]
    [System.Runtime.InteropServices.ComVisible(true)]
    public interface IKSoTipva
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

    /// <summary>
    /// COM class reachable by the ProgId shown, with an AutoDual class interface. Every public
    /// method wraps the matching call on the com channel.
    /// </summary>
    [System.Runtime.InteropServices.Guid("2FCD7BF7-F38B-4568-8A6A-238B4B50AC87")]
    [System.Runtime.InteropServices.ProgId("KSoTipvaBD.KSoTipva")]
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    public class KSoTipva : IKSoTipva, IAppServer, IDisposable
    {
        /// <summary>
        /// Null until Set_Appserver runs. Calls made before then hit a NullReferenceException
        /// inside the try blocks, which the general catch turns into a COMException.
        /// </summary>
        private IKSoTipvaWCF com; //Referencia al Service Agent 
        /// <summary>
        /// g_data_in keeps the last ProgramLogin input so InicializaServer can replay the login.
        /// g_data_out only receives that replayed login's output.
        /// </summary>
        private object g_data_in, g_data_out;
        private string g_Txterror, g_host, g_port;

        /// <summary>
        /// Text shown to COM callers when a timeout, or in some methods a communication error, ends
        /// the call instead of being retried.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";


        /// <summary>
        /// Rebuilds the channel from the stored host and port, then logs in again with the stored
        /// g_data_in. It needs an earlier Set_Appserver and ProgramLogin. A return of 1 from the
        /// login is treated as failure and raised with the server's error text.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
        }

        //Constructor
        public KSoTipva()
        {
        }

        /// <summary>
        /// Null results come back as DBNull.Value so the COM caller gets a variant it can test.
        /// Communication errors and timeouts both trigger one reconnect and retry.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // FaultException derives from CommunicationException, so its catch must come first.
            // Otherwise service faults would be treated as dropped connections and retried.
            try
            {
                object oReturn = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return (oReturn == null ? DBNull.Value : oReturn);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // The retry runs inside the catch clause. If it throws, the sibling catches do not
                // handle that exception, and it leaves the method without being converted to a
                // COMException.
                InicializaServer();
                object oReturn = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return (oReturn == null ? DBNull.Value : oReturn);
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object oReturn = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return (oReturn == null ? DBNull.Value : oReturn);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Normalizes the COM parameters before sending. A null CommandText becomes "" and Params
        /// is always sent as an object[].
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
                CommandText = "";

            // Example: Params = DBNull becomes "", which then falls to the else branch and is sent
            // as new object[] { "" }. A single non-array value such as 5 is sent as { 5 }.
            if (Params is DBNull)
                Params = "";

            object[] arrayParams;
            if (Params is object[] && !(Params is DBNull))
                arrayParams = (object[])Params;
            else
            {
                arrayParams = new object[1];
                arrayParams[0] = Params;
            }

            try
            {
                object oReturn = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrayParams, ref OwnerData);
                // The caller's Params comes back as an empty string. Values the service wrote into
                // arrayParams through the ref parameter are not copied back to it.
                Params = "";
                return oReturn;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object oReturn = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrayParams, ref OwnerData);
                Params = "";
                return oReturn;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object oReturn = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrayParams, ref OwnerData);
                Params = "";
                return oReturn;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Any Data that is not DBNull must already be an object[]. That cast runs before the try,
        /// so a wrong type reaches the caller as an InvalidCastException, not a COMException.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] arrayParams;
            if (!(Data is DBNull))
                arrayParams = (object[])Data;
            else
            {
                arrayParams = new object[1];
                arrayParams[0] = "";
            }

            try
            {
                return (com.AS_DataRequest(ProviderName, arrayParams));
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return (com.AS_DataRequest(ProviderName, arrayParams));
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Same pattern as AS_DataRequest: only communication errors reconnect and retry once, and
        /// timeouts are reported with the inactivity text.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return (com.AS_GetProviderNames());
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return (com.AS_GetProviderNames());
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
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
                return (com.AS_GetParams(ProviderName, ref OwnerData));
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return (com.AS_GetParams(ProviderName, ref OwnerData));
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return (com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData));
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return (com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData));
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// No retry path. Communication errors pass on the WCF message and timeouts the inactivity
        /// text, so the caller has to reconnect itself.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
                return;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer result. Communication errors and timeouts do not throw and
        /// instead return 1 with the error text, which is the value InicializaServer checks for.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the cast so that a later InicializaServer replays exactly what the
                // caller passed, even if this attempt fails.
                g_data_in = p_data_in;
                object[] arrayParams = (object[])p_data_in;
                object[] oReturn;
                int iReturn = com.ProgramLogin(arrayParams, out oReturn, out p_txtError);
                p_data_out = oReturn;
                return iReturn;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // p_data_out gets the boxed integer 0, not an array, so callers should check the
                // return value before reading it.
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
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
        }

        /// <summary>
        /// DBNull input is sent as { "" }. Any other input must be an object[], and that cast
        /// happens outside the try. No failure is retried.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] arrayParams;
            if (pDataIN is DBNull)
            {
                arrayParams = new object[1];
                arrayParams[0] = "";
            }
            else
                arrayParams = (object[])pDataIN;

            try
            {
                object[] oReturn;
                int iReturn = com.Generic(arrayParams, out oReturn);
                pDataOUT = oReturn;
                return iReturn;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Messages in this and the following methods put two spaces between the exception type
        /// name and the text.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
                return;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Here the cast sits inside the try, so a non-array argument surfaces as a COMException
        /// named System.InvalidCastException.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] arrayParams = (object[])(pDataIN);
                com.AsignaEmpresa(arrayParams);
                return;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] arrayParams = (object[])(pArrPrograma);
                object[] oReturn;
                com.BuscarPathProgramaArreglo(arrayParams, pStParams, pStTipUsua, pStCodUsua, out oReturn);
                pDataOUT = oReturn;
                return;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer result unchanged. Every failure, including a dropped
        /// connection, is rethrown without reconnecting.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] arrayParams = (object[])(pDataIN);
                return com.GenerarRMT(arrayParams);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Like AS_ApplyUpdates, both communication errors and timeouts reconnect and re-send the
        /// same array once. pStError carries the service's error text on success paths.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] arrayParams = (object[])(pDataIN);
                object[] oReturn;
                int iReturn = com.EjecutarSQL(arrayParams, out oReturn, out pStError);
                pDataOUT = oReturn;
                return iReturn;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Casts pDataIN again because the array from the try block is out of scope here.
                InicializaServer();

                object[] arrayParams = (object[])(pDataIN);
                object[] oReturn;
                int iReturn = com.EjecutarSQL(arrayParams, out oReturn, out pStError);
                pDataOUT = oReturn;
                return iReturn;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object[] arrayParams = (object[])(pDataIN);
                object[] oReturn;
                int iReturn = com.EjecutarSQL(arrayParams, out oReturn, out pStError);
                pDataOUT = oReturn;
                return iReturn;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Saves host and port for InicializaServer and replaces com with the Channel of a new
        /// ServiceWrapper. Later calls go to this channel.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;
            com = new ServiceWrapper<IKSoTipvaWCF>(host, port).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Does nothing when Set_Appserver was never called.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                // A faulted WCF channel throws if closed, so it is aborted instead. Healthy
                // channels get a graceful Close.
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                    ((IClientChannel)com).Abort();
                else
                    ((IClientChannel)com).Close();
            }
        }
    }
}
