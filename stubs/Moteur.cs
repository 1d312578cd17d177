/*
 * Stand-in for the engine, the helper process that Liaison starts: it is not in the project, and
 * on Windows it applies the settings. This one only speaks its side of the pipe so the channel can
 * run here. Its command line ends with "-Action Ecouter -Canal NAME". It sends a sign of life, then
 * answers each order with one line per space-separated word, each reply closed by @FIN. The order
 * Quitter, or the end of the stream, ends it.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

internal static class Moteur
{
    private static int Main(string[] args)
    {
        int i = Array.IndexOf(args, "-Canal");
        if (i < 0 || i + 1 >= args.Length) { Console.Error.WriteLine("-Canal NOM manque"); return 2; }
        using (var tube = new NamedPipeClientStream(".", args[i + 1], PipeDirection.InOut))
        {
            tube.Connect(45000);
            // Sans BOM, comme la fenetre, et une ligne a la fois.
            var lire = new StreamReader(tube, new UTF8Encoding(false));
            var ecrire = new StreamWriter(tube, new UTF8Encoding(false)) { AutoFlush = true };
            ecrire.WriteLine("Moteur pret");
            ecrire.WriteLine("@FIN");
            string ordre;
            while ((ordre = lire.ReadLine()) != null && ordre != "Quitter")
            {
                foreach (string mot in ordre.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    ecrire.WriteLine(mot);
                ecrire.WriteLine("@FIN");
            }
        }
        return 0;
    }
}
