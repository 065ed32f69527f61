// Does the Delphi client's part: dotnet run --project example -- HOST PORT USER
using System;
using System.Linq;
using KNmPunoeBD;

// Renders nested object arrays as bracketed lists, so { 1, { 2, "a" } } prints as [1, [2, a]];
// null prints as an empty string through Convert.ToString.
static string Texto(object valor) =>
    valor is object[] arreglo ? "[" + string.Join(", ", arreglo.Select(Texto)) + "]" : Convert.ToString(valor);

using (KNmPunoe servidor = new KNmPunoe())
{
    servidor.Set_Appserver(args[0], args[1]);

    // Set_Appserver has to come before this login. With no USER argument the empty name is sent,
    // login fails with a nonzero code, and the program stops below.
    int codigo = servidor.ProgramLogin(new object[] { args.Length > 2 ? args[2] : "" },
        out object datosLogin, out string error);
    Console.WriteLine($"ProgramLogin: {codigo} {Texto(datosLogin)} {error}");
    if (codigo != 0) return;

    object ownerData = null;
    object delta = new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } };
    object aplicado = servidor.AS_ApplyUpdates("EMPLEADOS", delta, 0, out int errores, ref ownerData);
    Console.WriteLine($"AS_ApplyUpdates: {aplicado.GetType().Name}, ErrorCount {errores}");

    object parametros = DBNull.Value;
    object filas = servidor.AS_GetRecords("EMPLEADOS", -1, out int recsOut, 0, "", ref parametros, ref ownerData);
    Console.WriteLine($"AS_GetRecords: {Texto(filas)}, RecsOut {recsOut}");

    Console.WriteLine($"BuscarFechaServidor: {servidor.BuscarFechaServidor():yyyy-MM-dd HH:mm:ss}");
}
