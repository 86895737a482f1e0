using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
	public class TestsServiceGestionGhost : IDisposable
	{
		readonly Poste poste = new Poste();
		/// <summary>
		/// Bound before the service starts, because a UDP datagram sent to a port nobody holds is
		/// dropped and the start-up ok would be lost.
		/// </summary>
		readonly UdpClient gestion = new UdpClient(new IPEndPoint(IPAddress.Loopback, 65400));
		readonly Process service;
		// l'annonce attendue : NOMÛADRESSEÛ, l'adresse IPv4 de la machine
		readonly string annonce = Dns.GetHostName() + "Û"
			+ Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork) + "Û";

		public TestsServiceGestionGhost()
		{
			// le GestionPostes.exe construit, son adresse d'annonce mise à 127.0.0.1
			File.Copy(Path.Combine(Poste.Bin, "GestionPostes.exe"), poste["GestionPostes.exe"]);
			File.WriteAllText(poste["GestionPostes.exe.config"], File.ReadAllText(Path.Combine(Poste.Bin, "GestionPostes.exe.config")).Replace("255.255.255.255", "127.0.0.1"));
			// Receive throws after 20 s instead of hanging the run when no announcement arrives.
			gestion.Client.ReceiveTimeout = 20000;
			service = poste.Lancer("mono-service --no-daemon -d:'" + poste.Dossier + "' -l:'" + poste["verrou"] + "' '" + poste["GestionPostes.exe"] + "'");
			Assert.Equal(annonce + "okÛ", recevoir());
		}

		public void Dispose()
		{
			arreter();
			gestion.Close();
		}

		void arreter()
		{
			if (!service.HasExited)
			{
				// mono-service ne prend SIGTERM qu'une fois OnStart fini et son gestionnaire posé
				for (int i = 0; i < 100 && (sigCgt() & 0x4000) == 0; i++)
				{
					Thread.Sleep(50);
				}
				Process.Start("kill", "-TERM " + service.Id).WaitForExit();
				Assert.True(service.WaitForExit(20000));
			}
		}

		// masque des signaux que le service intercepte (SIGTERM, le signal 15 : 0x4000)
		ulong sigCgt() => Convert.ToUInt64(File.ReadLines("/proc/" + service.Id + "/status").First(l => l.StartsWith("SigCgt:")).Substring(7).Trim(), 16);

		string recevoir()
		{
			IPEndPoint expediteur = null;
			return Encoding.UTF8.GetString(gestion.Receive(ref expediteur));
		}

		void envoyer(string commande)
		{
			byte[] octets = Encoding.UTF8.GetBytes(commande);
			// The destination is the middle field of the expected announcement, the address
			// between the first and second Û.
			gestion.Send(octets, octets.Length, new IPEndPoint(IPAddress.Parse(annonce.Split('Û')[1]), 65402));
		}

		[Fact]
		public void Connexion_AnnonceOkAuDemarrageEtAuTestPuisKoALArret()
		{
			envoyer("testerConnexion");
			Assert.Equal(annonce + "okÛ", recevoir());

			arreter();
			Assert.Equal(annonce + "koÛ", recevoir());
		}

		[Fact]
		public void Ghoster_PrevientPrepareLeBootEtRedemarre()
		{
			envoyer("ghoster");

			// -t 30 gives a 30-second delay before the restart, unlike the immediate restart from
			// ConfigPoste.
			Assert.Equal("-r -f -t 30", poste.Attendre("shutdown.txt"));
			Assert.True(File.Exists(poste["message.txt"]));
			Assert.Equal(poste.Lire(@"c:\config\boot.gho"), poste.Lire(@"c:\boot.ini"));
		}

		[Fact]
		public void Ghoster_EchecJournaliseEtLeServiceRepondEncore()
		{
			// With boot.gho removed, ghoster fails; the answer to the testerConnexion sent next
			// shows the failure was caught and logged, and the service kept running.
			File.Delete(poste[@"c:\config\boot.gho"]);

			envoyer("ghoster");
			envoyer("testerConnexion");

			Assert.Equal(annonce + "okÛ", recevoir());
			Assert.Contains("ghoster : System.IO.FileNotFoundException", File.ReadAllText(Directory.GetFiles(poste["evenements/Application"], "*.log").Single()));
			Assert.False(File.Exists(poste["shutdown.txt"]));
		}

		[Fact]
		public void CommandeInconnue_IgnoreeEtLeServiceRepondEncore()
		{
			envoyer("inconnue");
			envoyer("testerConnexion");

			Assert.Equal(annonce + "okÛ", recevoir());
			Assert.False(File.Exists(poste["shutdown.txt"]) || File.Exists(poste["message.txt"]));
		}
	}
}
