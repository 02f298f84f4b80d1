/*
 * Reads the active drawing inside a transaction that is always aborted, caches that reading for
 * each drawing database, and turns it into proposals for unit, layers, room outlines and
 * equipment. Each cache entry is marked dirty by append and erase events on counted objects, so a
 * later interactive run reuses the reading unless it is dirty or a reread was requested.
 * Interactively, an existing profile file supplies unit, outline layer and site before
 * calculation, and a modeless window later calls back to write. In scripts or the console, prompts
 * collect unit, site name, level and path instead. Each write or refusal appends a text report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using BellaVel.Assistant;
using BellaVel.Profil;
using WinForms = System.Windows.Forms;

namespace BellaVel.Commandes
{
	public class CmdProfil
	{
		/// <summary>Lecture du dessin gardée par document le temps d'une session AutoCAD ; on la réutilise tant qu'aucun objet n'a été ajouté ni effacé (sauf Relire).</summary>
		private sealed class Memoire
		{
			/// <summary>
			/// The cached reading; when it is null, Executer reads the drawing again.
			/// </summary>
			public Lecture Lecture;
			/// <summary>
			/// Set to true by the database's append and erase handlers when a counted object
			/// changes; cleared by Memoriser.
			/// </summary>
			public bool Sale;
			public Database Db;
		}

		/// <summary>
		/// Keyed by the database's unmanaged pointer, so each open drawing has its own entry; the
		/// entry is removed when its document is about to be destroyed.
		/// </summary>
		private static readonly Dictionary<IntPtr, Memoire> memoires = new Dictionary<IntPtr, Memoire>();
		/// <summary>
		/// The single assistant window now shown; its FormClosed handler clears it.
		/// </summary>
		private static Fenetre ouverte;
		/// <summary>
		/// Makes sure the DocumentToBeDestroyed handler is attached once per session, however many
		/// drawings get cached.
		/// </summary>
		private static bool fermetureSuivie;
		/// <summary>
		/// Set by the window's Relire callback just before it resends the command, so that next run
		/// skips the cache.
		/// </summary>
		private static bool relireForce;

		[CommandMethod("NC_PROFIL")]
		public void Profil()
		{
			if (!Publication.Licence.Verifier()) return;
			// The finally block runs Echap.Terminer even when Executer returns early or throws.
			try { Executer(); }
			finally { Echap.Terminer(); }
		}

		internal void Executer()
		{
			Document doc = Application.DocumentManager.MdiActiveDocument;
			Editor ed = doc.Editor;
			Database db = doc.Database;
			Stopwatch sw = Stopwatch.StartNew();

			// Fenêtre hors script et hors accoreconsole ; sinon questions en ligne de commande.
			bool interactif = (Convert.ToInt32(Application.GetSystemVariable("CMDACTIVE")) & 4) == 0 && !Process.GetCurrentProcess().ProcessName.Equals("accoreconsole", StringComparison.OrdinalIgnoreCase);
			// The same Vocabulaire instance is shared by the reading and by the proposals.
			Vocabulaire v = new Vocabulaire();
			Lecture lecture = null;
			bool analyse = true;
			// Only interactive runs use the cache; script and console runs always read the drawing
			// again. The entry must also be clean and hold a reading.
			if (interactif && !relireForce && memoires.TryGetValue(db.UnmanagedObject, out Memoire m) && !m.Sale && m.Lecture != null)
			{
				lecture = m.Lecture;
				analyse = false;
			}
			// Reset on every run, so a forced reread applies to exactly one run.
			relireForce = false;
			if (lecture == null)
			{
				lecture = new Lecture(v);
				try
				{
					using (Transaction tr = db.TransactionManager.StartTransaction())
					{
						lecture.Lire(db, tr);
						// Aborting the transaction means the reading never commits anything to the
						// drawing.
						tr.Abort();
					}
				}
				catch (OperationCanceledException)
				{
					ed.WriteMessage("\nBellaVel : analyse interrompue (Échap), aucun profil écrit. Le dessin n'est pas modifié.");
					return;
				}
				catch (System.Exception e)
				{
					ed.WriteMessage("\nBellaVel : lecture du dessin impossible, aucun profil écrit. " + e.Message);
					return;
				}
				// Only interactive readings are cached, so script runs neither read from the cache
				// nor fill it.
				if (interactif) Memoriser(db, lecture);
			}
			// While Interruption holds Echap.Verifier, pressing Esc can abort the calculation.
			Propositions p = new Propositions(lecture, v) { Interruption = Echap.Verifier };
			string plan = Path.GetFileName(db.Filename ?? "");
			string id = Path.GetFileNameWithoutExtension(plan);
			// Characters outside A-Z and 0-9 collapse into one dash. For example, "Plan étage
			// 2.dwg" gives "PLAN ÉTAGE 2", then "PLAN-TAGE-2", because É is not in A-Z.
			InfosSite site = new InfosSite { Id = System.Text.RegularExpressions.Regex.Replace(id.ToUpperInvariant(), @"[^A-Z0-9]+", "-").Trim('-'), Nom = id };
			string chemin = CmdRegistre.Chemin(db, "_profil.json");

			if (!analyse) ed.WriteMessage("\nBellaVel : aucun objet ajouté ni effacé depuis la dernière analyse : lecture reprise sans relire le dessin. Si vous avez modifié des objets, cliquez « Relire le plan ».");
			else ed.WriteMessage($"\nBellaVel : dessin lu en {sw.Elapsed.TotalSeconds:0.0} s ({lecture.NbEntites} entités, {lecture.Calques.Count} calques), sans modification.");
			if (interactif)
			{
				// Déjà analysé ce plan ? On reprend le profil existant (unité, calque des contours, site) et on rouvre la fenêtre.
				ProfilSite existant = null;
				if (File.Exists(chemin))
				{
					try { existant = ProfilSite.Charger(chemin); } catch { existant = null; }
				}
				double unite = p.U;
				string contours = null;
				if (existant != null)
				{
					double? facteur = Propositions.FacteurUnite(existant.Unite ?? "");
					// The profile's unit is kept only if it is recognised and VerifierUnite raises
					// no objection; otherwise p.U stays and the unit remains unconfirmed.
					if (facteur != null && p.VerifierUnite(facteur.Value) == null)
					{
						unite = facteur.Value; // unité du profil (cohérente avec le plan) : pas de question
						p.UniteConfirmee = true;
					}
					// An empty or missing layer name becomes null, so Calculer makes its own
					// choice.
					contours = string.IsNullOrEmpty(existant.Locaux?.CalqueContours) ? null : existant.Locaux.CalqueContours;
					if (existant.Site != null) site = existant.Site; // on reprend le nom et le niveau tels qu'ils ont été choisis
				}
				if (!Calculer(ed, p, unite, contours)) return;
				if (existant != null)
				{
					// Reprendre runs after Calculer so it compares against the fresh proposals;
					// its message becomes the first diagnostic.
					string reprise = Constructeur.Reprendre(p, existant);
					p.Diagnostics.Insert(0, new Diagnostic { Code = "REPRISE", Gravite = "info", Message = reprise });
					ed.WriteMessage("\nBellaVel : " + reprise);
				}
				p.Interruption = null; // l'analyse est finie : Échap ne l'interrompt plus
				// Called here as well as in Profil's finally, because the window outlives the
				// command.
				Echap.Terminer();
				if (!p.Exploitable)
				{
					Refuser(doc, p, true);
					return;
				}
				// Captured now, so the report counts the analysis time and not the time the window
				// stays open.
				double secondes = sw.Elapsed.TotalSeconds;
				// Une seule fenêtre à la fois : la précédente se ferme.
				if (ouverte != null && !ouverte.IsDisposed) ouverte.Close();
				// The save callback writes with the doc and proposals captured here, plus the path
				// and site the window supplies. Relire queues a new NC_PROFIL run with relireForce
				// set.
				Fenetre f = new Fenetre(p, plan, chemin, site) {
					Enregistrement = (ch, st) => Ecrire(doc, p, st, plan, ch, true, secondes),
					Relire = () => { relireForce = true; doc.SendStringToExecute("_.NC_PROFIL ", true, false, true); }
				};
				// Le dessin se ferme : sa fenêtre aussi, puisque ses rappels visent ce document.
				DocumentCollectionEventHandler fermeture = (s, e) => { if (e.Document == doc && !f.IsDisposed) f.Close(); };
				Application.DocumentManager.DocumentToBeDestroyed += fermeture;
				// À la fermeture : on signale un profil non enregistré.
				f.FormClosed += (s, e) => {
					Application.DocumentManager.DocumentToBeDestroyed -= fermeture;
					if (!f.Enregistre) doc.Editor.WriteMessage("\nBellaVel : fenêtre fermée, profil non enregistré.");
					// This guard stops a replaced window from clearing the reference to a newer
					// window.
					if (ouverte == f) ouverte = null;
				};
				ouverte = f;
				Afficher(f); // fenêtre non modale : le dessin reste utilisable
				ed.WriteMessage("\nBellaVel : fenêtre de l'assistant ouverte. Le plan reste utilisable (zoom, recherche, modifications) ; « Relire le plan » refait l'analyse.");
				return;
			}
			// Command-line path: the unit is asked first and confirmed by the user's answer.
			string uniteDetectee = p.UniteDetectee.HasValue ? Propositions.CodeUnite(p.UniteDetectee.Value) : "";
			ed.WriteMessage($"\nUnité proposée : {(uniteDetectee == "" ? "aucune" : uniteDetectee)} ({p.UniteConfiance}) · {p.UniteSource} · {p.UniteDetail}");
			PromptResult pr = ed.GetString(new PromptStringOptions("\nUnité du dessin [m/cm/mm/in/ft]" + (uniteDetectee == "" ? "" : $" <{uniteDetectee}> (Entrée = {uniteDetectee})") + " : ") { AllowSpaces = false });
			if (pr.Status != PromptStatus.OK) return;
			string reponse = pr.StringResult.Trim().ToLowerInvariant();
			// Pressing Enter takes the detected unit; with no detected unit, the empty answer goes
			// to FacteurUnite as it is.
			if (reponse == "") reponse = uniteDetectee;
			{
				double? u = Propositions.FacteurUnite(reponse);
				if (u == null) { ed.WriteMessage("\nBellaVel : unité « " + reponse + " » non reconnue, aucun profil écrit. Répondre m, cm, mm, in ou ft."); return; }

			p.UniteConfirmee = true; // l'utilisateur a confirmé : seuls les blocages (volumes) retarderont l'écriture
			// No outline layer is passed here, so Calculer chooses it itself.
			if (!Calculer(ed, p, u.Value)) return;
			ed.WriteMessage("\n" + Constructeur.CompteRendu(p));
			if (!p.Exploitable) { Refuser(doc, p, false); return; }

			PromptResult pn = ed.GetString(new PromptStringOptions("\nNom du site <" + site.Nom + "> : ") { AllowSpaces = true });
			if (pn.Status != PromptStatus.OK) return;
			// A blank answer keeps the name derived from the file name.
			if (pn.StringResult.Trim() != "") site.Nom = pn.StringResult.Trim();

			PromptResult pniv = ed.GetString(new PromptStringOptions("\nNiveau <> : ") { AllowSpaces = true });
			if (pniv.Status != PromptStatus.OK) return;
			// The level is always overwritten; a blank answer gives an empty level.
			site.Niveau = pniv.StringResult.Trim();

			PromptResult pf = ed.GetString(new PromptStringOptions("\nFichier du profil <" + chemin + "> : ") { AllowSpaces = true });
			if (pf.Status != PromptStatus.OK) return;
			// Surrounding quotes are removed, so a pasted quoted path works.
			if (pf.StringResult.Trim().Trim('"') != "") chemin = pf.StringResult.Trim().Trim('"');

			if (File.Exists(chemin))
			{
				// AllowNone makes Enter return a non-OK status, which counts as a refusal together
				// with Non.
				PromptKeywordOptions pko = new PromptKeywordOptions("\nLe profil existe déjà. Le remplacer ? [Oui/Non] <Non> : ", "Oui Non") { AllowNone = true };
				PromptResult po = ed.GetKeywords(pko);
				if (po.Status != PromptStatus.OK || po.StringResult != "Oui") { ed.WriteMessage("\nBellaVel : profil existant conservé, rien n'est écrit."); return; }
			}

			Ecrire(doc, p, site, plan, chemin, false, sw.Elapsed.TotalSeconds);
			}
		}

		/// <summary>Objet qui compte pour la lecture : entité ou bloc hors présentations, ou calque.</summary>
		private static bool Lu(DBObject o, HashSet<ObjectId> papier)
		{
			// Viewports are excluded. Entities count unless they are owned by a paper-space layout
			// block. Block definitions count unless they are such layouts.
			if (o is Viewport) return false; // fenêtres de présentation
			if (o is Entity e) return !papier.Contains(e.OwnerId);
			if (o is LayerTableRecord) return true; // de nouveaux calques changent l'arbre même s'ils sont vides
			return o is BlockTableRecord b && !papier.Contains(b.ObjectId);
		}

		internal static Lecture LectureMemorisee(Database db)
		{
			// Returns null when the entry is absent or dirty. Unlike Executer, it ignores
			// relireForce and the run mode.
			return memoires.TryGetValue(db.UnmanagedObject, out Memoire m) && !m.Sale ? m.Lecture : null;
		}

		internal static void Memoriser(Database db, Lecture lecture)
		{
			if (!fermetureSuivie)
			{
				Application.DocumentManager.DocumentToBeDestroyed += (s, e) => memoires.Remove(e.Document.Database.UnmanagedObject);
				fermetureSuivie = true;
			}
			if (!memoires.TryGetValue(db.UnmanagedObject, out Memoire m))
			{
				m = new Memoire { Db = db };
				memoires.Add(db.UnmanagedObject, m);
				// The set of layout blocks is built once, when the entry is created; layouts added
				// later are not in it.
				HashSet<ObjectId> papier = new HashSet<ObjectId>();
				using (Transaction tr = db.TransactionManager.StartTransaction())
				{
					BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
					foreach (ObjectId id in bt)
					{
						// Model space is left out, so its entities count.
						if (tr.GetObject(id, OpenMode.ForRead) is BlockTableRecord b && b.IsLayout && id != bt[BlockTableRecord.ModelSpace]) papier.Add(id);
					}
					tr.Abort();
				}
				// The handlers are attached only when the entry is first created and capture that
				// entry; later calls only refresh it.
				db.ObjectAppended += (s, e) => { if (Lu(e.DBObject, papier)) m.Sale = true; };
				db.ObjectErased += (s, e) => { if (Lu(e.DBObject, papier)) m.Sale = true; };
			}
			m.Lecture = lecture;
			m.Sale = false;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void Afficher(Fenetre f)
		{
			Application.ShowModelessDialog(f);
		}

		/// <summary>Écrit le profil depuis le diagnostic courant. Retourne false si rien n'a été écrit (blocage ou illisible).</summary>
		private static bool Ecrire(Document doc, Propositions p, InfosSite site, string plan, string chemin, bool fenetre, double secondes)
		{
			Editor ed = doc.Editor;
			// If any blocking condition exists, the blocages are listed and nothing is written.
			List<string> blocages = Constructeur.Blocages(p);
			if (blocages.Count > 0)
			{
				ed.WriteMessage("\nBellaVel : profil non écrit :\n- " + string.Join("\n- ", blocages));
				return false;
			}
			ProfilSite profil = Constructeur.Construire(p, site, plan, fenetre ? "fenêtre" : "ligne de commande");
			// Sensible et Zones ne viennent pas du dessin : on garde ceux du profil existant.
			try
			{
				// Sensible and a non-empty Zones are carried over from the existing file; an
				// unreadable file is ignored here.
				if (File.Exists(chemin))
				{
					ProfilSite existant = ProfilSite.Charger(chemin);
					if (existant.Sensible != null) profil.Sensible = existant.Sensible;
					if (existant.Zones != null && existant.Zones.Types.Count > 0) profil.Zones = existant.Zones;
				}
			}
			catch (System.Exception) { /* fichier illisible : on l'écrasera de toute façon */ }
			try
			{
				profil.Enregistrer(chemin);
				// A failure to load the file back is reported like a write failure, although the
				// file may already be on disk.
				ProfilSite.Charger(chemin); // relecture : on n'annonce pas un fichier que le bridge ne pourra pas lire
			}
			catch (System.Exception e)
			{
				ed.WriteMessage("\nBellaVel : profil non écrit ou illisible (" + chemin + "). " + e.Message);
				return false;
			}
			StringBuilder sb = new StringBuilder();
			// The "s" format gives a sortable local timestamp for each report entry.
			sb.AppendLine($"=== BellaVel PROFIL · {DateTime.Now:s} · {plan} · {(fenetre ? "fenêtre" : "ligne de commande")} · {secondes:0.0} s");
			// In window mode the summary has not been printed yet, so it is added here. On the
			// command line it was printed earlier and is only prepended in the report.
			if (fenetre) sb.Append(Constructeur.CompteRendu(p));
			// Each field shows "-" when empty and "oui" otherwise.
			sb.AppendLine($"PROFIL ecrit unite={profil.Unite} bati={profil.Bati.Calques.Count} contours={(profil.Locaux.CalqueContours == "" ? "-" : "oui")} " +
				$"etiquette={(profil.Locaux.BlocEtiquette == "" ? "-" : "oui")} equipements={profil.Equipements.Count} " +
				$"non_retenus_a_valider={profil.Origine.NonRetenusAValider.Count}");
			sb.AppendLine($"Profil : {chemin}");
			ed.WriteMessage("\n" + sb.ToString());
			Rapport(doc, (fenetre ? "" : Constructeur.CompteRendu(p)) + sb.ToString());
			return true;
		}

		private static bool Calculer(Editor ed, Propositions p, double u, string contours = null)
		{
			// These three exception types become messages and return false; any other exception
			// propagates to Profil.
			try { p.Calculer(u, contours); return true; }
			catch (OperationCanceledException) { ed.WriteMessage("\nBellaVel : analyse interrompue (Échap), aucun profil écrit. Le dessin n'est pas modifié."); return false; }
			catch (ArgumentException e) { ed.WriteMessage("\nBellaVel : unité refusée, aucun profil écrit : " + e.Message); return false; }
			catch (InvalidOperationException e) { ed.WriteMessage("\nBellaVel : analyse arrêtée, aucun profil écrit : " + e.Message); return false; }
		}

		private static void Refuser(Document doc, Propositions p, bool fenetre)
		{
			// Only diagnostics with gravity "bloquant" are listed.
			string message = "BellaVel : plan non exploitable, aucun profil écrit.\n" +
				string.Join("\n", p.Diagnostics.Where(d => d.Gravite == "bloquant").Select(d => "- " + d.Message));
			doc.Editor.WriteMessage("\n" + message + (fenetre ? "\n" + Constructeur.CompteRendu(p) : ""));
			// The message box appears only in interactive mode.
			if (fenetre) WinForms.MessageBox.Show(message, "BellaVel", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information);
			Rapport(doc, $"=== BellaVel PROFIL · {DateTime.Now:s} · refusé\n" + Constructeur.CompteRendu(p) + message + "\n");
		}

		internal static void Rapport(Document doc, string texte)
		{
			string chemin = CmdRegistre.Chemin(doc.Database, "_bellavel_rapport.txt");
			// The report is appended as UTF-8 without a byte-order mark; a failure is only
			// reported at the command line.
			try { File.AppendAllText(chemin, texte + Environment.NewLine, new UTF8Encoding(false)); }
			catch (System.Exception e) { doc.Editor.WriteMessage($"\nBellaVel : compte rendu non écrit dans {chemin} ({e.Message}). Le dessin n'a pas été modifié."); }
		}
	}
}
