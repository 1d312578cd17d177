/*
 * Does the window's part of the channel and no more: opens a Liaison on the engine given as first
 * argument, sends each line of standard input as an order and prints every line received.
 */
using System;
using System.Threading.Tasks;

internal static class Exemple
{
    private static async Task<int> Main(string[] args)
    {
        var l = await Liaison.Ouvrir(args[0], "", false, Console.WriteLine);
        if (l == null) { Console.WriteLine("Le moteur n'a pas repondu."); return 1; }
        try
        {
            string ordre;
            while ((ordre = Console.ReadLine()) != null)
            {
                if (!await l.Envoyer(ordre, Console.WriteLine))
                {
                    Console.WriteLine("Le canal est ferme.");
                    return 1;
                }
            }
            return 0;
        }
        finally { l.Fermer(); }
    }
}
