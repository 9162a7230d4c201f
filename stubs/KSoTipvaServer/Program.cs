// Stand-in for the Kactus application server, for the tests and the example: it serves IKSoTipvaWCF of
// Reference.cs under Mono on net.tcp://127.0.0.1:PORT/IKSoTipvaWCF and keeps everything in memory.
// It is not the Kactus server: every answer is computed from what the request sent.
using KSoTipvaBD.ServiceReference;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using System.Xml;

namespace KSoTipvaServer
{
    //Mono ignora [ServiceKnownType] en las operaciones sincronas
    public class ObjectArraySerializerBehavior : DataContractSerializerOperationBehavior
    {
        public ObjectArraySerializerBehavior(OperationDescription operation) : base(operation)
        {
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return base.CreateSerializer(type, name, ns, new List<Type>(knownTypes) { typeof(object[]) });
        }
    }

    //Mono no pone RelatesTo en la respuesta de un fault: el cliente no la reconoce sin el
    public class FaultReplyInspector : IDispatchMessageInspector
    {
        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            return request.Headers.MessageId;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            if (reply.Headers.RelatesTo == null)
                reply.Headers.RelatesTo = (UniqueId)correlationState;
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class KSoTipvaService : IKSoTipvaWCF
    {
        private static readonly Dictionary<string, List<object[]>> providers = new Dictionary<string, List<object[]>>();
        private static readonly Dictionary<string, object> providerParams = new Dictionary<string, object>();
        private string user;
        private object[] company;
        private readonly List<string> exits = new List<string>();

        private static string Show(object value)
        {
            if (value is object[])
                return "{" + string.Join(", ", ((object[])value).Select(Show)) + "}";
            if (value is string)
                return "\"" + value + "\"";
            return value == null ? "null" : value.ToString();
        }

        private string Request(string operation, params object[] sent)
        {
            string line = operation + " " + string.Join(" ", sent.Select(Show));
            if (user == null && operation != "ProgramLogin")
            {
                Console.WriteLine(line + " -> refused: not logged in");
                throw new FaultException("La sesion no ha iniciado: " + operation + " requiere ProgramLogin");
            }
            return line;
        }

        private static List<object[]> Table(string providerName)
        {
            if (!providers.ContainsKey(providerName))
                providers[providerName] = new List<object[]>();
            return providers[providerName];
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Console.WriteLine(Request("AS_ApplyUpdates", ProviderName, Delta, MaxErrors));
            List<object> errors = new List<object>();
            lock (providers)
            {
                List<object[]> table = Table(ProviderName);
                foreach (object item in (object[])Delta)
                {
                    object[] row = item as object[];
                    if (row == null || row.Length == 0)
                    {
                        errors.Add(item);
                        continue;
                    }
                    int index = table.FindIndex(stored => Equals(stored[0], row[0]));
                    if (index < 0)
                        table.Add(row);
                    else
                        table[index] = row;
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Console.WriteLine(Request("AS_GetRecords", ProviderName, Count, Options, CommandText, Params));
            lock (providers)
            {
                object[] rows = Table(ProviderName).Take(Count < 0 ? int.MaxValue : Count).ToArray<object>();
                RecsOut = rows.Length;
                return rows;
            }
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Console.WriteLine(Request("AS_DataRequest", ProviderName, Data));
            lock (providers)
                return Table(ProviderName).Where(row => Data.Contains(row[0])).ToArray<object>();
        }

        public object AS_GetProviderNames()
        {
            Console.WriteLine(Request("AS_GetProviderNames"));
            //AS_GetProviderNames no declara [ServiceKnownType]: el cliente solo lee tipos simples
            lock (providers)
                return string.Join(",", providers.Keys);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Console.WriteLine(Request("AS_GetParams", ProviderName));
            lock (providers)
                return providerParams.ContainsKey(ProviderName) ? providerParams[ProviderName] : null;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Console.WriteLine(Request("AS_RowRequest", ProviderName, Row, RequestType));
            lock (providers)
                return Table(ProviderName).FirstOrDefault(row => Equals(row[0], ((object[])Row)[0]));
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Console.WriteLine(Request("AS_Execute", ProviderName, CommandText, Params));
            lock (providers)
                providerParams[ProviderName] = new object[] { CommandText, Params };
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Console.WriteLine(Request("ProgramLogin", new object[] { pDataIN }));
            string login = pDataIN != null && pDataIN.Length > 0 ? pDataIN[0] as string : null;
            if (string.IsNullOrWhiteSpace(login))
            {
                pDataOUT = null;
                pStError = "Usuario en blanco: ingrese el usuario";
                return 1;
            }
            user = login;
            pDataOUT = new object[] { user };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Console.WriteLine(Request("Generic", new object[] { pDataIN }));
            pDataOUT = pDataIN.Reverse().ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            Console.WriteLine(Request("BuscarFechaServidor"));
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            string line = Request("ActualizarSalidas", pStCodProg);
            exits.Add(pStCodProg);
            Console.WriteLine(line + " salidas=" + Show(exits.ToArray<object>()));
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Console.WriteLine(Request("BuscarPathProgramaArreglo", pArrPrograma, pStParams, pStTipUsua, pStCodUsua));
            pDataOUT = pArrPrograma.Select(code => (object)(pStParams + "\\" + code + ".exe")).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Console.WriteLine(Request("GenerarRMT", new object[] { pDataIN }));
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            string line = Request("AsignaEmpresa", new object[] { pDataIN });
            company = pDataIN;
            Console.WriteLine(line + " empresa=" + Show(company));
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Console.WriteLine(Request("EjecutarSQL", new object[] { pDataIN }));
            if (string.IsNullOrWhiteSpace(pDataIN[0] as string))
            {
                pDataOUT = null;
                pStError = "Sentencia SQL en blanco";
                return 1;
            }
            pDataOUT = pDataIN;
            pStError = "";
            return 0;
        }
    }

    //El listener net.tcp de Mono a veces deja sin respuesta una conexion nueva cuando otra sesion se cierra
    //al mismo tiempo: el sustituto escucha a traves de este relevo, que repite el preambulo en otra conexion
    public class Relay
    {
        private readonly int inner;

        public Relay(int port, int inner)
        {
            this.inner = inner;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)).Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            NetworkStream source = client.GetStream();
            MemoryStream preamble = new MemoryStream();
            byte[] buffer = new byte[65536];
            int read;
            do
            {
                read = source.Read(buffer, 0, buffer.Length);
                preamble.Write(buffer, 0, read);
            }
            while (read > 0 && buffer[read - 1] != 0x0C); //0x0C: fin del preambulo
            while (read > 0)
            {
                TcpClient service = new TcpClient("127.0.0.1", inner);
                NetworkStream target = service.GetStream();
                target.Write(preamble.GetBuffer(), 0, (int)preamble.Length);
                target.ReadTimeout = 5000;
                try
                {
                    read = target.Read(buffer, 0, buffer.Length);
                }
                catch (IOException)
                {
                    service.Close();
                    continue;
                }
                source.Write(buffer, 0, read);
                target.ReadTimeout = Timeout.Infinite;
                new Thread(() => Pump(source, target, client, service)).Start();
                Pump(target, source, client, service);
                return;
            }
            client.Close();
        }

        private static void Pump(Stream from, Stream to, TcpClient client, TcpClient service)
        {
            try
            {
                from.CopyTo(to);
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            client.Close();
            service.Close();
        }
    }

    public class Program
    {
        public static void Main(string[] args)
        {
            Uri address = new Uri("net.tcp://127.0.0.1:" + args[0] + "/IKSoTipvaWCF");
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int inner = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            ServiceHost host = new ServiceHost(typeof(KSoTipvaService));
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IKSoTipvaWCF), new NetTcpBinding(SecurityMode.None), address, new Uri("net.tcp://127.0.0.1:" + inner + "/IKSoTipvaWCF"));
            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new ObjectArraySerializerBehavior(operation));
            }
            host.Open();
            foreach (ChannelDispatcher channel in host.ChannelDispatchers)
                channel.Endpoints[0].DispatchRuntime.MessageInspectors.Add(new FaultReplyInspector());
            new Relay(int.Parse(args[0]), inner);
            Console.WriteLine("KSoTipvaServer listening on " + address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
