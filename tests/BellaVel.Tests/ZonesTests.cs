/*
 * The three zone jobs behind the licence check, on zones.dwg (layer UF: zones "UF Cardio" and
 * "UF Pneumo"; five rooms on BELLAVEL_LOCAUX, one astride both zones, one outside; a BellaVel label,
 * client labels ETIQ with a UF attribute, one holding another value), from a script and through
 * their windows; then the catalogue's rules and the label-writing rules.
 */
using System.Windows.Forms;
using Acad;
using Autodesk.AutoCAD.DatabaseServices;
using BellaVel.Commandes;
using BellaVel.Profil;
using BellaVel.Zones;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace BellaVel.Tests;

public class ZonesTests
{
    /// <summary>
    /// Builds a site profile in metres whose room labels are ETIQ blocks keyed by their NUM
    /// attribute. With uf set, layer UF is first classified as zone type UF. The profile is saved
    /// to _profil.json in the test folder, where the commands read it, and is also returned so
    /// tests can hand it to LecteurZones or EcritureEtiquettes.
    /// </summary>
    private static ProfilSite Profil(Essai e, bool uf)
    {
        var p = new ProfilSite { Unite = "m", Locaux = { BlocEtiquette = "ETIQ", AttributCode = "NUM" } };
        if (uf) CmdZones.Classer(p, "UF", "UF");
        p.Enregistrer(e.Fichier("_profil.json"));
        return p;
    }

    /// <summary>
    /// Lists every descendant of c in pre-order: each child comes before its own descendants, and c
    /// itself is left out.
    /// </summary>
    private static IEnumerable<Control> Tous(Control c) => c.Controls.Cast<Control>().SelectMany(x => Tous(x).Prepend(x));
    /// <summary>
    /// Single fails the test if no button, or more than one, carries this text.
    /// </summary>
    private static void Clic(Form f, string texte) => Tous(f).OfType<Button>().Single(b => b.Text == texte).PerformClick();

    /// <summary>Lance l'action ; la fenêtre modale qu'elle ouvre reçoit « reponse ».</summary>
    private static void AvecFenetre(Action action, Action<Form> reponse)
    {
        // action blocks inside the modal dialog's message loop, which still dispatches this
        // timer's ticks. reponse must close the form. Otherwise it is called again every 100 ms
        // until the dialog ends, after which the timer is disposed.
        using var t = new Timer { Interval = 100 };
        // ToList takes a copy first, because reponse may close a form and change OpenForms while
        // it is being walked.
        t.Tick += (s, e) => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList()) reponse(f); };
        t.Start();
        action();
    }

    /// <summary>Attribut d'une étiquette, trouvée par son code de local (CODE ou NUM).</summary>
    private static AttributeReference Att(Essai e, string local, string tag)
    {
        var db = e.Doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        // Finds the one label with an attribute tagged CODE or NUM whose text equals the room
        // code. It then returns that label's attribute with the given tag, or null when the label
        // has none, which the tests use to check that no attribute was added.
        return ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead)).Cast<ObjectId>()
            .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>()
            .Select(b => b.AttributeCollection.Cast<ObjectId>().Select(id => (AttributeReference)tr.GetObject(id, OpenMode.ForRead)).ToList())
            .Single(l => l.Any(a => a.TextString == local && a.Tag is "CODE" or "NUM")).SingleOrDefault(a => a.Tag == tag);
    }

    [Fact]
    public void ClasserLesZonesSansEcranPuisDansLaFenetre()
    {
        using (var e = new Essai("zones.dwg"))
        {
            Profil(e, false);
            // With the default script mode, results appear in e.Sortie and in
            // _bellavel_rapport.txt rather than in a window.
            new CmdZones().ClasserZonesInterne();
            Assert.Contains("ZONES_CLASSEMENT calque=UF type=UF zones=2", e.Sortie);
            Assert.Contains("à cheval : UF Cardio 50 %, UF Pneumo 50 %", e.Sortie);
            Assert.Contains("(handle 1B) · hors de toute zone", File.ReadAllText(e.Fichier("_bellavel_rapport.txt")));
            // Classifying saves the result: zone type UF now lists layer UF in the profile.
            Assert.Equal("UF", ProfilSite.Charger(e.Fichier("_profil.json")).Zones.Types.Single(t => t.Code == "UF").Calques.Single());
        }
        // With script off, the command leaves a FenetreZones open without blocking. The test finds
        // it in OpenForms, and the using block disposes it.
        using (var e = new Essai("zones.dwg", script: false))
        {
            Profil(e, false);
            new CmdZones().ClasserZonesInterne();
            using var f = Application.OpenForms.OfType<FenetreZones>().Single();
            var grilles = Tous(f).OfType<DataGridView>().ToList();
            var calques = grilles.Single(g => g.Columns.Contains("calque"));
            Assert.Equal("UF · Unité fonctionnelle", calques.Rows[0].Cells["type"].Value);
            // Retyping the layer row as ZF and saving moves layer UF under type ZF in the profile.
            calques.Rows[0].Cells["type"].Value = "ZF · Zone de désenfumage";
            Clic(f, "Enregistrer dans le profil");
            Assert.Equal("UF", ProfilSite.Charger(e.Fichier("_profil.json")).Zones.Types.Single(t => t.Code == "ZF").Calques.Single());
            Clic(f, "Contrôler les locaux");
            var constats = grilles.Single(g => g.Columns.Contains("constat"));
            Assert.Equal(new[] { "à cheval : UF Cardio 50 %, UF Pneumo 50 %", "hors de toute zone" }, constats.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["constat"].Value));
            // Selecting the "hors de toute zone" row zooms the editor onto that room. The expected
            // view centre and height pin where the room lies.
            constats.CurrentCell = constats.Rows[1].Cells[0];
            var vue = e.Doc.Editor.GetCurrentView();
            Assert.Equal((23.5, 3.0, 12.0), (vue.CenterPoint.X, vue.CenterPoint.Y, vue.Height));
        }
    }

    [Fact]
    public void CreerUneZoneSansEcranPuisDansLaFenetre()
    {
        // The answers after the room name are consumed in order across the three CreerZoneInterne
        // calls below. The output must then show one created zone, one refusal of an unclosed
        // polyline and one refusal of an invalid type code.
        using (var e = new Essai("zones.dwg", true, "UF", "", "0.5,0.5 7.5,5.5", "", "UF", "Polyligne", "32,0", "A-B", ""))
        {
            var p = Profil(e, true);
            for (int i = 0; i < 3; i++) new CmdZones().CreerZoneInterne();
            Assert.Contains("zone « Unité fonctionnelle 3 » (Unité fonctionnelle) créée", e.Sortie);
            Assert.Contains("cette polyligne n'est pas fermée", e.Sortie);
            Assert.Contains("code de type invalide", e.Sortie);
            var lu = new LecteurZones();
            using (var tr = e.Doc.Database.TransactionManager.StartTransaction()) lu.Lire(e.Doc.Database, tr, 1);
            // The created zone is looked up on layer BELLAVEL_ZONES_UF, which is derived from the
            // type code UF.
            var z = lu.Zones(p).Single(z => z.Calque == "BELLAVEL_ZONES_UF");
            // The name keeps the numbering proposed from the type label, the source is BellaVel,
            // and the area rounds to 24 square units.
            Assert.Equal(("Unité fonctionnelle 3", "BellaVel", 24.0), (z.Nom, z.SourceNom, Math.Round(z.Aire)));
        }
        using (var e = new Essai("zones.dwg", script: false))
        {
            Profil(e, true);
            string propose = null;
            // The dialog's only text box shows the proposed name. It is read and then the dialog
            // is cancelled, so the proposal must match the one made in script mode and nothing is
            // created.
            AvecFenetre(() => new CmdZones().CreerZoneInterne(), f => { propose = Tous(f).OfType<TextBox>().Single().Text; Clic(f, "Annuler"); });
            Assert.Equal("Unité fonctionnelle 3", propose);
            Assert.Contains("aucune zone créée", e.Sortie);
        }
    }

    [Fact]
    public void EcrireLesZonesDansLesEtiquettesSansEcranPuisDansLaFenetre()
    {
        using (var e = new Essai("zones.dwg"))
        {
            Profil(e, true);
            new CmdZones().EcrireEtiquettesInterne();
            // Script mode writes two zone values. A1's BellaVel label gains an invisible ZONE_UF
            // attribute, and A2's client label has its existing UF attribute filled.
            Assert.Contains("2 valeur(s) de zone écrite(s) dans les étiquettes (1 attribut(s) invisible(s)", e.Sortie);
            Assert.Equal(("UF Cardio", true), (Att(e, "A1", "ZONE_UF").TextString, Att(e, "A1", "ZONE_UF").Invisible));
            Assert.Equal("UF Cardio", Att(e, "A2", "UF").TextString);
            Assert.Equal("UF Poumon", Att(e, "A4", "UF").TextString);
            // A4 already holds a different value, so it is kept and logged as a conflict with
            // remplacee=non.
            Assert.Contains("ETIQUETTE_CONFLIT local=A4 attribut=UF actuelle=UF Poumon calculee=UF Pneumo remplacee=non", File.ReadAllText(e.Fichier("_bellavel_rapport.txt")));
        }
        using (var e = new Essai("zones.dwg", script: false))
        {
            Profil(e, true);
            // Cancelling the confirmation window writes nothing, so A1 still has no ZONE_UF
            // attribute.
            AvecFenetre(() => new CmdZones().EcrireEtiquettesInterne(), f => Clic(f, "Annuler"));
            Assert.Contains("rien n'est écrit", e.Sortie);
            Assert.Null(Att(e, "A1", "ZONE_UF"));
            AvecFenetre(() => new CmdZones().EcrireEtiquettesInterne(), f =>
            {
                var liste = Tous(f).OfType<DataGridView>().Single(g => g.Columns.Contains("ok"));
                // Triée par local : la case cochée marque toujours son changement.
                liste.Sort(liste.Columns["local"], System.ComponentModel.ListSortDirection.Descending);
                // Only the conflicting row, found by its old value, is ticked. Writing then
                // replaces A4 and also writes A1's new attribute.
                liste.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["ancien"].Value == "UF Poumon").Cells["ok"].Value = true;
                Clic(f, "Écrire dans le dessin");
            });
            Assert.Equal("UF Pneumo", Att(e, "A4", "UF").TextString);
            Assert.Equal("UF Cardio", Att(e, "A1", "ZONE_UF").TextString);
        }
    }

    [Fact]
    public void CatalogueProposeUnTypeParLesMotsEtLesMetiersDuProfil()
    {
        // Proposer weighs the layer name and the names of the zones found on it. With the profile
        // trade "Sécurité incendie", UF is no longer proposed. A layer of unrelated names such as
        // "Bureau 1" gets no proposal.
        Assert.Equal("UF", Catalogue.Proposer("UF", ["UF Cardio", "UF Pneumo"], []).Code);
        Assert.Equal("ZF", Catalogue.Proposer("SSI_Désenfumage", ["Canton 1"], []).Code);
        Assert.Equal("SERVICE", Catalogue.Proposer("ZONES", ["Service Cardiologie"], []).Code);
        Assert.Null(Catalogue.Proposer("UF", ["UF Cardio"], ["Sécurité incendie"]));
        Assert.Null(Catalogue.Proposer("HACHURES", ["Bureau 1"], []));
        // Catalogue.Normaliser upper-cases, drops accents, turns underscore and hyphen into spaces
        // and collapses runs of spaces.
        Assert.Equal("POLE MERE ENFANT 2", Catalogue.Normaliser(" Pôle_Mère-enfant  2"));
    }

    [Fact]
    public void AucunAttributAjouteAuxBlocsDuClientEtConflitsLaissesSaufChoix()
    {
        using var e = new Essai("zones.dwg");
        var p = Profil(e, true);
        var db = e.Doc.Database;
        EcritureEtiquettes plan;
        using (var tr = db.TransactionManager.StartTransaction())
            plan = EcritureEtiquettes.Preparer(db, tr, p, new() { [("ETIQ", "UF")] = "ZONE" });
        Assert.Equal(new[] { "ZONE_UF" }, plan.Changements.Select(c => c.Tag));
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // The plan is prepared in one transaction and written in another, and the changes
            // reach the drawing only through Commit.
            Assert.Equal((1, 1), plan.Ecrire(db, tr));
            tr.Commit();
        }
        Assert.Null(Att(e, "A2", "ZONE"));
        using (var tr = db.TransactionManager.StartTransaction())
            plan = EcritureEtiquettes.Preparer(db, tr, p, null);
        var conflit = plan.Changements.Single(c => c.Conflit);
        Assert.False(conflit.Retenu);
        // Setting Retenu before Ecrire is what lets the conflict overwrite A4's existing value.
        conflit.Retenu = true;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            Assert.Equal((2, 0), plan.Ecrire(db, tr));
            tr.Commit();
        }
        Assert.Equal("UF Pneumo", Att(e, "A4", "UF").TextString);
    }
}
