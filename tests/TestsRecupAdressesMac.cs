/*
 * Tests the RecupAdressesMac window by clicking its buttons. bt_scanner reads machine names from
 * reseau.txt, queries each one through the WMI stub files, and lists active adapters as
 * MAC/IP/machine/session lines. bt_enregistrer saves those lines to c:\postes.txt. Each test works
 * in a new folder used as the working directory, where only PC1 and PC2 answer.
 */
using System;
using System.IO;
using System.Windows.Forms;
using RecupAdressesMac;
using Xunit;

namespace Tests
{
	public class TestsRecupAdressesMac : IDisposable
	{
		const string carte = "Win32_NetworkAdapterConfiguration IPEnabled=true MACAddress=";
		readonly Poste poste = new Poste();
		readonly Fm_principal fenetre = new Fm_principal();

		static TestsRecupAdressesMac()
		{
			// net.exe de stubs/
			Environment.SetEnvironmentVariable("PATH", Poste.Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
		}

		public TestsRecupAdressesMac()
		{
			// le réseau est le dossier de travail
			Environment.CurrentDirectory = poste.Dossier;
			poste.Ecrire("wmi/PC1.txt", carte + "00:0c:29:00:00:11 IPAddress=192.168.1.11", carte + "00:0c:29:00:00:12 IPAddress=192.168.2.12,10.0.0.12");
			poste.Ecrire("wmi/PC2.txt", carte + "00:0C:29:00:00:21 IPAddress=192.168.1.21", "Win32_NetworkAdapterConfiguration IPEnabled=false MACAddress=00:0C:29:00:00:22");
			fenetre.Show();
			fenetre.Controls["tb_sessionGhost"].Text = "S7";
		}

		public void Dispose() => fenetre.Dispose();

		string[] scanner(params string[] reseau)
		{
			poste.Ecrire("reseau.txt", reseau);
			((Button)fenetre.Controls["bt_scanner"]).PerformClick();
			return fenetre.Controls["rt_machines"].Text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
		}

		[Fact]
		public void Scanner_UneLigneParCarteActiveDesMachinesQuiRepondent()
		{
			// PC3 has no file, so the stub throws COMException and the scan carries on; MACs come
			// out upper-case even though PC1 stores them lower-case.
			Assert.Equal(new[] {
				"00:0C:29:00:00:11/192.168.1.11/PC1/S7",
				"00:0C:29:00:00:12/192.168.2.12/PC1/S7",
				"00:0C:29:00:00:21/192.168.1.21/PC2/S7"
			}, scanner("PC1", "PC3", "PC2"));
		}

		[Fact]
		public void ClientsDhcp_ToutesLesAdressesANull()
		{
			((CheckBox)fenetre.Controls["cb_clientDhcp"]).Checked = true;

			Assert.Equal(new[] {
				"00:0C:29:00:00:11/0.0.0.0/PC1/S7",
				"00:0C:29:00:00:12/0.0.0.0/PC1/S7",
				"00:0C:29:00:00:21/0.0.0.0/PC2/S7"
			}, scanner("PC1", "PC2"));
		}

		[Fact]
		public void MacDejaRelevee_UneSeuleLigne()
		{
			poste.Ecrire("wmi/PC4.txt", carte + "00:0C:29:00:00:21 IPAddress=192.168.1.44");

			// PC4 reuses PC2's MAC, and only the line from the first machine scanned is kept.
			Assert.Equal(new[] { "00:0C:29:00:00:21/192.168.1.21/PC2/S7" }, scanner("PC2", "PC4"));
		}

		[Fact]
		public void Enregistrer_EcritLesLignesDansPostesTxt()
		{
			scanner("PC2");

			((Button)fenetre.Controls["bt_enregistrer"]).PerformClick();

			Assert.Equal(new[] { "00:0C:29:00:00:21/192.168.1.21/PC2/S7" }, File.ReadAllLines(poste[@"c:\postes.txt"]));
		}
	}
}
