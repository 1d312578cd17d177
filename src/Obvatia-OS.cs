/*
 * Holds the settings and presets the window shows, and carries orders to a separate helper process
 * over a named pipe. Ouvrir creates a uniquely named pipe server and starts the helper with that
 * name on its command line. It then waits for the helper to connect and treats the helper's first
 * reply, read up to @FIN, as proof that it is alive. Envoyer then writes one order line and passes
 * each reply line to a callback until the marker arrives. A timeout, end of stream or IO error
 * disposes the pipe, after which every later Envoyer returns false.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Controls;

// Inactif d'abord : un reglage neuf part inactif, donc activable.
internal enum Etat
{
    Inactif,
    Actif,
    Fixe,
    AVerifier
}

internal class Reglage
{
    public string Id;
    public string Page;
    public string Titre;
    public string Detail;
    public string Contrepartie;
    public string Raison;
    public string Erreur;
    public string Encours;
    public int Niveau;
    public int Bons;
    public int Manquants;
    public int Fixes;
    public bool Admin, Redemarre, Verifier;
    public Etat Etat;
    public CheckBox Case;
    public TextBlock TexteEtat;

    /// <summary>
    /// Fixe counts as active too, and neither it nor Actif can be activated again.
    /// </summary>
    public bool EstActif   { get { return Etat == Etat.Actif || Etat == Etat.Fixe; } }
    public bool PeutActiver { get { return Etat == Etat.Inactif || Etat == Etat.AVerifier; } }

    public Reglage(string page, int niveau, string droits, string id,
                   string titre, string detail, string contrepartie = null)
    {
        Page = page; Niveau = niveau;
        // Rights are read letter by letter, and other letters are ignored: "AR" sets both flags,
        // while "" sets neither.
        Admin = droits.Contains("A"); Redemarre = droits.Contains("R");
        Id = id; Titre = titre; Detail = detail; Contrepartie = contrepartie;
    }
}

internal class Modele
{
    public string Nom;           // nom affiche
    public string Texte;         // sa legende
    public string Groupe;        // pour les regrouper
    public string Retire = "";
    public int Barres;
    public Func<Reglage, bool> Inclut;  // les reglages lies a ce modele
    public Func<bool> Present;          // active aujourd'hui ?

    // Remplis a l'execution.
    public bool Ajoute;
    public ContentControl Carte;
    public Button Bouton;
    public TextBlock Compte, TexteNom, TexteDetail;
}

internal class Ordre
{
    public string Verbe, Argument, Titre;
    public Reglage R;
    public bool Admin;
}

/// <summary>
/// Le canal entre la fenetre et le moteur, lance a part (en administrateur
/// si besoin, avec une seule invite UAC).
///
/// La fenetre envoie un ordre sur une ligne ; le moteur repond par une ou
/// plusieurs lignes de resultat, suivies du marqueur @FIN.
///
/// Un seul ordre a la fois : chacun attend son marqueur de fin avant de
/// relacher le verrou.
/// </summary>
internal class Liaison
{
    private NamedPipeServerStream tube;
    private StreamReader lire;
    private StreamWriter ecrire;
    private readonly SemaphoreSlim verrou = new SemaphoreSlim(1);

    public bool Ouverte { get { return tube != null; } }

    public static async Task<Liaison> Ouvrir(string programme, string arguments,
                                             bool admin, Action<string> recu)
    {
        // The GUID in "N" format (32 hex digits, no dashes) gives each connection its own pipe
        // name.
        string nom = "ObvatiaOS-" + Guid.NewGuid().ToString("N");
        var l = new Liaison();
        // One instance only, two-way, and asynchronous so the connect and read awaits below do not
        // hold a thread.
        l.tube = new NamedPipeServerStream(nom, PipeDirection.InOut, 1,
                                           PipeTransmissionMode.Byte,
                                           PipeOptions.Asynchronous);
        var info = new System.Diagnostics.ProcessStartInfo(programme,
                       arguments + " -Action Ecouter -Canal " + nom);
        if (admin)
        {
            // The runas verb needs the shell, while the other branch needs UseShellExecute false
            // for CreateNoWindow to apply.
            info.UseShellExecute = true;
            info.Verb = "runas";                         // une seule invite UAC
            info.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
        }
        else
        {
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
        }
        System.Diagnostics.Process proc;
        try { proc = await Task.Run(() => System.Diagnostics.Process.Start(info)); }
        catch (System.ComponentModel.Win32Exception) { l.Fermer(); return null; }  // UAC refuse

        try
        {
            var conn = l.tube.WaitForConnectionAsync();
            DateTime fin = DateTime.Now.AddSeconds(45);
            // This polls instead of awaiting the connection, so the wait ends if the helper exits
            // or 45 seconds pass without a connection.
            while (!conn.IsCompleted)
            {
                if (proc.HasExited || DateTime.Now > fin) { l.Fermer(); return null; }
                await Task.Delay(60);
            }
            await conn;
            // No byte order mark, so the helper's first line starts with the text itself.
            // AutoFlush sends each order at once, before Ecouter starts waiting for the reply.
            l.lire = new StreamReader(l.tube, new UTF8Encoding(false));
            l.ecrire = new StreamWriter(l.tube, new UTF8Encoding(false)) { AutoFlush = true };
            return (await l.Ecouter(recu)) ? l : null;   // signe de vie du moteur
        }
        catch (IOException) { l.Fermer(); return null; }
    }

    // Bornee : un moteur fige bloquerait sinon le verrou du canal, donc
    // toutes les actions de la fenetre. Trois minutes par ligne.
    private async Task<bool> Ecouter(Action<string> recu)
    {
        while (true)
        {
            var lecture = lire.ReadLineAsync();
            // The three minutes restart on each line, so a reply that keeps producing lines has no
            // overall limit.
            if (await Task.WhenAny(lecture, Task.Delay(3 * 60 * 1000)) != lecture) { Fermer(); return false; }
            string l = await lecture;
            // Null means the helper closed its end of the pipe.
            if (l == null) { Fermer(); return false; }
            // The marker itself is never passed to recu.
            if (l == "@FIN") return true;
            recu(l);
        }
    }

    // Envoie un ordre, renvoie vrai s'il est alle jusqu'a son @FIN.
    public async Task<bool> Envoyer(string ordre, Action<string> recu)
    {
        // The lock is taken before the Ouverte check, so the finally releases it on every return
        // and exception path.
        await verrou.WaitAsync();
        try
        {
            if (!Ouverte) return false;
            await ecrire.WriteLineAsync(ordre);
            return await Ecouter(recu);
        }
        catch (IOException) { Fermer(); return false; }
        catch (ObjectDisposedException) { Fermer(); return false; }
        finally { verrou.Release(); }
    }

    public void Fermer()
    {
        // The field is cleared before Dispose, so Ouverte turns false at once and a repeated
        // Fermer finds null and does nothing.
        var t = tube; tube = null;
        if (t != null) { try { t.Dispose(); } catch (IOException) { } }
    }
}
