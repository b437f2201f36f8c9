// Stand-in for the application server: one object per client session, implementing the service
// contract from the call's input and the session's state. It holds no database.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using KBiResubBD.ServiceReference;

namespace KBiResubServer
{
    public class ServicioKBiResub : IKBiResubWCF
    {
        public string Usuario;
        public object Empresa;
        public List<string> Salidas = new List<string>();
        public Dictionary<string, List<object>> Registros = new Dictionary<string, List<object>>();
        public Dictionary<string, object> Parametros = new Dictionary<string, object>();
        public Dictionary<string, string> Comandos = new Dictionary<string, string>();
        /// <summary>
        /// The in and ref arguments of the last call, as the session received them.
        /// </summary>
        public object[] UltimosArgumentos;
        /// <summary>
        /// Set by a test: the next call runs, and then its reply is lost with the connection.
        /// </summary>
        public bool PerderRespuesta;

        private void ValidarSesion()
        {
            if (Usuario == null)
                throw new FaultException("Sesión no iniciada");
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            var usuario = pDataIN?.FirstOrDefault() as string;
            pDataOUT = new object[0];
            if (string.IsNullOrEmpty(usuario))
            {
                pStError = "Debe ingresar el usuario";
                return 1;
            }
            Usuario = usuario;
            pDataOUT = new object[] { usuario };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            ValidarSesion();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            ValidarSesion();
            Salidas.Add(pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua,
            string pStCodUsua, out object[] pDataOUT)
        {
            ValidarSesion();
            pDataOUT = pArrPrograma.Select(p => (object)("programas/" + p + ".exe")).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            ValidarSesion();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            ValidarSesion();
            Empresa = pDataIN.FirstOrDefault();
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            ValidarSesion();
            pDataOUT = pDataIN;
            if (string.IsNullOrEmpty(pDataIN?.FirstOrDefault() as string))
            {
                pStError = "La sentencia SQL está vacía";
                return 1;
            }
            pStError = "";
            return 0;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount,
            ref object OwnerData)
        {
            ValidarSesion();
            if (!Registros.ContainsKey(ProviderName))
                Registros[ProviderName] = new List<object>();
            Registros[ProviderName].Add(Delta);
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options,
            string CommandText, ref object[] Params, ref object OwnerData)
        {
            ValidarSesion();
            var registros = Registros.GetValueOrDefault(ProviderName, new List<object>());
            var resultado = (Count == -1 ? registros : registros.Take(Count)).ToArray();
            RecsOut = resultado.Length;
            return resultado;
        }

        public object AS_GetProviderNames()
        {
            ValidarSesion();
            return string.Join(";", Registros.Keys);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            ValidarSesion();
            Comandos[ProviderName] = CommandText;
            Parametros[ProviderName] = Params;
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            ValidarSesion();
            return Parametros.GetValueOrDefault(ProviderName);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            ValidarSesion();
            return Row;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            ValidarSesion();
            return Data;
        }
    }
}
