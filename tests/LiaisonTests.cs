using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

public class LiaisonTests
{
    // Le moteur de remplacement, copie dans le dossier des tests.
    private static readonly string Moteur =
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Moteur.exe");

    [Fact]
    public async Task OuvrirRenvoieNullSansMoteur()
    {
        // Programme absent : Process.Start echoue.
        Assert.Null(await Liaison.Ouvrir("/introuvable/moteur", "", false, _ => { }));
        // Programme qui sort sans se connecter au tube.
        Assert.Null(await Liaison.Ouvrir("/bin/true", "", false, _ => { }));
    }

    // admin vrai passe par le lancement via le shell (runas).
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task OuvrirPuisEnvoyerRendLesLignesSansLeMarqueur(bool admin)
    {
        var recu = new List<string>();
        var l = await Liaison.Ouvrir(Moteur, "", admin, recu.Add);
        Assert.NotNull(l);
        Assert.Equal(new[] { "Moteur pret" }, recu);

        recu.Clear();
        Assert.True(await l.Envoyer("Appliquer Pare-feu", recu.Add));
        Assert.Equal(new[] { "Appliquer", "Pare-feu" }, recu);

        recu.Clear();
        Assert.True(await l.Envoyer("Verifier Tout", recu.Add));
        Assert.Equal(new[] { "Verifier", "Tout" }, recu);
        l.Fermer();
    }

    [Fact]
    public async Task EnvoyerEchoueUneFoisLeCanalFerme()
    {
        // Le moteur sort sur Quitter, ce qui ferme le tube sans @FIN.
        var l = await Liaison.Ouvrir(Moteur, "", false, _ => { });
        Assert.False(await l.Envoyer("Quitter", _ => { }));
        Assert.False(l.Ouverte);
        Assert.False(await l.Envoyer("Appliquer", _ => { }));

        // Fermer par la fenetre : meme effet, et un second Fermer ne fait rien.
        l = await Liaison.Ouvrir(Moteur, "", false, _ => { });
        l.Fermer();
        Assert.False(l.Ouverte);
        Assert.False(await l.Envoyer("Appliquer", _ => { }));
        l.Fermer();
        Assert.False(l.Ouverte);
    }
}
