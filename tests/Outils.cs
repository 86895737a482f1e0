using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Les tests changent le dossier de travail et le PATH, et lient les ports fixes du service.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	// Un poste de remplacement : un dossier de test, lancé par stubs/poste.sh.
	class Poste
	{
		public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		public static readonly string Stubs = trouverStubs(Bin);
		public readonly string Dossier = Path.Combine(Path.GetTempPath(), "poste-" + Guid.NewGuid().ToString("N"));

		public Poste()
		{
			Directory.CreateDirectory(Path.Combine(Dossier, "wmi"));
		}

		static string trouverStubs(string dossier)
		{
			// Climbs one parent folder per turn. The trailing slash of BaseDirectory is trimmed
			// first, because otherwise GetDirectoryName would only drop the slash and the loop
			// would not climb.
			while (!Directory.Exists(Path.Combine(dossier, "stubs")))
			{
				dossier = Path.GetDirectoryName(dossier.TrimEnd('/'));
			}
			return Path.Combine(dossier, "stubs");
		}

		// Chemin d'un fichier du poste ; un nom Windows (c:\config\etat.txt) est un seul fichier sous Mono.
		public string this[string nom] => Dossier + "/" + nom;

		public void Ecrire(string nom, params string[] lignes) => File.WriteAllLines(this[nom], lignes);

		public string Lire(string nom) => File.ReadAllText(this[nom]).TrimEnd();

		// Lance une commande sur le poste par stubs/poste.sh.
		public Process Lancer(string commande)
		{
			// Each path is wrapped in single quotes so sh keeps its spaces. The commande is passed
			// as is and quotes its own arguments.
			ProcessStartInfo psi = new ProcessStartInfo("sh", "'" + Stubs + "/poste.sh' '" + Dossier + "' " + commande);
			psi.UseShellExecute = false;
			return Process.Start(psi);
		}

		// Lance le ConfigPoste.exe construit et attend sa fin.
		public void ConfigPoste()
		{
			Process p = Lancer("mono '" + Path.Combine(Bin, "ConfigPoste.exe") + "'");
			Assert.True(p.WaitForExit(60000));
		}

		// Contenu d'un fichier écrit par un processus détaché (shutdown.exe), dès qu'il apparaît.
		public string Attendre(string nom)
		{
			// Waits at most 100 × 100 ms = 10 s for the file, then 200 ms more so the writer can
			// finish it.
			for (int i = 0; i < 100 && !File.Exists(this[nom]); i++)
			{
				Thread.Sleep(100);
			}
			Thread.Sleep(200);
			return Lire(nom);
		}
	}
}
