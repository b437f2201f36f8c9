// Does the desktop client's part: connects, logs in and calls each job once with the items given.
// dotnet run --project examples/KBiResubExample -- localhost:8523 KBiResubWCF <user> <password> [items...]
using System;
using System.Linq;
using System.Runtime.InteropServices;
using KBiResubBD;

// Logs in with the user and password in arguments three and four, and stops with exit code 1
// unless the login returns 0. It then runs each operation once through Llamar, which prints the
// result or the COMException text and goes on to the next call. Out and ref values are packed next
// to the result in an array so that Texto prints them together. All arguments after the password
// become the items passed to each call.
var items = args.Skip(4).ToArray<object>();
// The first item, or "" when no items are given, feeds the calls that take a single string or row.
var primero = items.FirstOrDefault() ?? "";
var k = new KBiResub();
k.Set_Appserver(args[0], args[1]);
int login;
try
{
    login = k.ProgramLogin(new object[] { args[2], args[3] }, out var datos, out var error);
    Console.WriteLine("ProgramLogin: " + login + " " + Texto(datos) + " " + error);
}
catch (COMException e)
{
    Console.WriteLine("ProgramLogin: " + e.Message);
    // A login that throws counts as failed, so the check below ends the run with exit code 1.
    login = 1;
}
if (login != 0)
    return 1;

// The same owner is passed by ref to each AS_ call, so a value one call stores in it reaches the
// next.
object owner = null;
Llamar("AsignaEmpresa", () => { k.AsignaEmpresa(items); return ""; });
Llamar("BuscarFechaServidor", () => k.BuscarFechaServidor());
Llamar("Generic", () => new[] { k.Generic(items, out var o), o });
Llamar("ActualizarSalidas", () => { k.ActualizarSalidas((string)primero); return ""; });
Llamar("BuscarPathProgramaArreglo", () => { k.BuscarPathProgramaArreglo(items, "", "", args[2], out var o); return o; });
Llamar("GenerarRMT", () => k.GenerarRMT(items));
Llamar("EjecutarSQL", () => new[] { k.EjecutarSQL(items, out var o, out var error), o, error });
Llamar("AS_ApplyUpdates", () => new[] { k.AS_ApplyUpdates("Proveedor", items, 0, out var errores, ref owner), errores });
Llamar("AS_GetRecords", () =>
{
    object parametros = "";
    return new[] { k.AS_GetRecords("Proveedor", -1, out var cuantos, 0, "", ref parametros, ref owner), cuantos };
});
Llamar("AS_GetProviderNames", () => k.AS_GetProviderNames());
Llamar("AS_Execute", () => { object parametros = items; k.AS_Execute("Proveedor", (string)primero, ref parametros, ref owner); return ""; });
Llamar("AS_GetParams", () => k.AS_GetParams("Proveedor", ref owner));
Llamar("AS_RowRequest", () => k.AS_RowRequest("Proveedor", primero, 0, ref owner));
Llamar("AS_DataRequest", () => k.AS_DataRequest("Proveedor", items));
k.Dispose();
return 0;

static void Llamar(string nombre, Func<object> llamada)
{
    try
    {
        Console.WriteLine(nombre + ": " + Texto(llamada()));
    }
    catch (COMException e)
    {
        Console.WriteLine(nombre + ": " + e.Message);
    }
}

static string Texto(object valor)
{
    // Nested arrays print recursively, e.g. {2, {a, b}}. Other values go through Convert.ToString,
    // so null prints as "".
    return valor is object[] a ? "{" + string.Join(", ", a.Select(Texto)) + "}" : Convert.ToString(valor);
}
