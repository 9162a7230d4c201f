/*
 * Runs KSoTipva from the command line with host, port, user and password as the four arguments, in
 * that order. Only when ProgramLogin returns 0 does it ask for the server date, send two rows to
 * the Empleados provider through AS_ApplyUpdates and print each row that AS_GetRecords gives back;
 * the client is disposed at the end either way.
 */
using KSoTipvaBD;
using System;

namespace Example
{
    //Hace lo que el cliente Delphi hace por COM: dotnet run --project example -- HOST PORT USER PASSWORD
    public class Program
    {
        public static void Main(string[] args)
        {
            KSoTipva kso = new KSoTipva();
            kso.Set_Appserver(args[0], args[1]);
            object dataOut;
            string txtError;
            int login = kso.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out txtError);
            Console.WriteLine("ProgramLogin: " + login + " " + txtError);
            if (login == 0)
            {
                Console.WriteLine("BuscarFechaServidor: " + kso.BuscarFechaServidor());
                int errorCount, recsOut;
                object ownerData = null;
                object delta = new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } };
                kso.AS_ApplyUpdates("Empleados", delta, -1, out errorCount, ref ownerData);
                object parameters = DBNull.Value;
                // Count -1 asks for every record. The cast expects an object[] whose items are
                // each object[] rows, the shape the delta above was sent in.
                object[] rows = (object[])kso.AS_GetRecords("Empleados", -1, out recsOut, 0, null, ref parameters, ref ownerData);
                foreach (object[] row in rows)
                    Console.WriteLine("Empleados: " + string.Join(", ", row));
            }
            kso.Dispose();
        }
    }
}
