using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using RalteVik;

// Usage: example <in.pdf> <out.pdf> <estampa> [<cert.pfx> <password> | <cpf>]
// With a .pfx it calls signPdf (field "Assinatura"); without one, AssinaturaPaDES opens the
// certificate dialog on the CurrentUser store and checks the ICP-Brasil issuer and the CPF if given.
internal static class Program
{
    private static int Main(string[] args)
    {
        var pdf = File.ReadAllBytes(args[0]);
        var estampa = int.Parse(args[2]);
        try
        {
            var signed = args.Length > 4 && args[3].EndsWith(".pfx", StringComparison.OrdinalIgnoreCase)
                ? Assinador.signPdf(new X509Certificate2(args[3], args[4]), pdf, "Assinatura", estampa)
                : Assinador.AssinaturaPaDES(args.Length > 3 ? args[3] : null, 1, pdf, estampa);
            File.WriteAllBytes(args[1], signed);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
